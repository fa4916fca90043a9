using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using WELVORO.Windows.UI;

namespace WELVORO.Windows.QuickCapture.Editor;

/// <summary>
/// Full-screen editor over one captured screen. The selection is kept in DIPs from the screen's
/// origin; the scale turns it into the bitmap's physical pixels when it is cropped.
/// </summary>
internal sealed class ScreenCut : Window, IDisposable
{
    private readonly BitmapSource _screen;
    private readonly ScreenDPI _dpi;
    private readonly Canvas _canvas;
    private readonly Image _image;
    private readonly RectangleGeometry _hole;
    private readonly Rectangle _frame;
    private readonly Border _toolbar;
    private Rect _selection;
    private ScreenCutMouseType _mouseType = ScreenCutMouseType.Default;
    private Point _anchor;
    public Func<BitmapSource, bool>? SaveRequested { get; init; }
    public Func<BitmapSource, bool>? CopyRequested { get; init; }
    public Action? MembershipRequested { get; init; }

    public ScreenCut(BitmapSource screen, Rect selection, double scaleX, double scaleY)
    {
        _screen = screen;
        _dpi = new ScreenDPI { dpiX = 96 * scaleX, dpiY = 96 * scaleY, scaleX = scaleX, scaleY = scaleY };
        Title = "如影随形背单词截图";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Background = Brushes.Black;

        var width = screen.PixelWidth / scaleX;
        var height = screen.PixelHeight / scaleY;
        _canvas = new Canvas { Width = width, Height = height, Cursor = Cursors.Cross };
        _image = new Image { Source = screen, Width = width, Height = height, Stretch = Stretch.Fill };
        _canvas.Children.Add(_image);
        // Even-odd filling leaves the selection as a hole in the dimming layer.
        _hole = new RectangleGeometry();
        _canvas.Children.Add(new Path
        {
            Data = new GeometryGroup
            {
                FillRule = FillRule.EvenOdd,
                Children = { new RectangleGeometry(new Rect(0, 0, width, height)), _hole }
            },
            Fill = Presentation.Brush("#000000", .45),
            IsHitTestVisible = false
        });
        _frame = new Rectangle
        {
            Stroke = Presentation.Brush("#4FC39A"), StrokeThickness = 1.5,
            Fill = Brushes.Transparent, Cursor = Cursors.SizeAll
        };
        _canvas.Children.Add(_frame);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Presentation.ActionButton("保存", "保存截图", Save));
        buttons.Children.Add(Presentation.ActionButton("复制", "复制截图", Copy));
        buttons.Children.Add(Presentation.ActionButton("识别", "识别截图", Recognize));
        buttons.Children.Add(Presentation.ActionButton("关闭", "关闭截图", Close));
        _toolbar = new Border
        {
            Background = Presentation.Brush("#1D4E3E"), CornerRadius = new(6), Padding = new(4),
            Cursor = Cursors.Arrow, Child = buttons
        };
        // A press on the toolbar's padding must not start a new selection underneath it.
        _toolbar.MouseLeftButtonDown += (_, e) => e.Handled = true;
        _canvas.Children.Add(_toolbar);

        // The canvas keeps the selection's DIP space and is stretched over the window, so the
        // mouse positions read from it match the selection whatever DPI the window reports.
        Content = new Viewbox { Stretch = Stretch.Fill, Child = _canvas };
        _canvas.MouseLeftButtonDown += OnMouseDown;
        _canvas.MouseMove += OnMouseMove;
        _canvas.MouseLeftButtonUp += (_, _) => _canvas.ReleaseMouseCapture();
        _canvas.LostMouseCapture += (_, _) => _mouseType = ScreenCutMouseType.Default;
        SetSelection(selection);
    }

    public void Open() => Show();

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        var point = Inside(e.GetPosition(_canvas));
        if (_selection.Contains(point))
        {
            // The anchor holds the pointer's offset into the selection while it moves.
            _mouseType = ScreenCutMouseType.MoveMouse;
            _anchor = new(point.X - _selection.X, point.Y - _selection.Y);
        }
        else
        {
            _mouseType = ScreenCutMouseType.DrawMouse;
            _anchor = point;
        }
        _canvas.CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_mouseType == ScreenCutMouseType.Default) return;
        var point = Inside(e.GetPosition(_canvas));
        if (_mouseType == ScreenCutMouseType.MoveMouse)
        {
            SetSelection(new(
                Math.Clamp(point.X - _anchor.X, 0, _canvas.Width - _selection.Width),
                Math.Clamp(point.Y - _anchor.Y, 0, _canvas.Height - _selection.Height),
                _selection.Width, _selection.Height));
            return;
        }
        // A click without a drag keeps the old selection; it is replaced once the new one has an
        // area of at least one DIP each way.
        var drawn = new Rect(_anchor, point);
        if (drawn.Width >= 1 && drawn.Height >= 1) SetSelection(drawn);
    }

    private Point Inside(Point point) =>
        new(Math.Clamp(point.X, 0, _canvas.Width), Math.Clamp(point.Y, 0, _canvas.Height));

    private void SetSelection(Rect selection)
    {
        _selection = selection;
        _hole.Rect = selection;
        Canvas.SetLeft(_frame, selection.X);
        Canvas.SetTop(_frame, selection.Y);
        _frame.Width = selection.Width;
        _frame.Height = selection.Height;
        _toolbar.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var size = _toolbar.DesiredSize;
        // The toolbar sits under the selection's right edge, above it when the screen ends, and
        // inside it when neither side has room.
        var top = selection.Bottom + 6;
        if (top + size.Height > _canvas.Height) top = selection.Top - size.Height - 6;
        if (top < 0) top = selection.Bottom - size.Height - 6;
        Canvas.SetLeft(_toolbar, Math.Max(0, Math.Min(selection.Right - size.Width, _canvas.Width - size.Width)));
        Canvas.SetTop(_toolbar, Math.Max(0, top));
    }

    /// <summary>
    /// The selection in the captured bitmap's pixels, widened outward to whole pixels; for example
    /// X 10.4 DIPs at 150% starts at pixel 15.
    /// </summary>
    private BitmapSource Crop()
    {
        var left = (int)Math.Floor(_selection.X * _dpi.scaleX);
        var top = (int)Math.Floor(_selection.Y * _dpi.scaleY);
        var right = Math.Min(_screen.PixelWidth, (int)Math.Ceiling(_selection.Right * _dpi.scaleX));
        var bottom = Math.Min(_screen.PixelHeight, (int)Math.Ceiling(_selection.Bottom * _dpi.scaleY));
        var cropped = new CroppedBitmap(_screen, new Int32Rect(left, top, right - left, bottom - top));
        cropped.Freeze();
        return cropped;
    }

    // A false answer keeps the editor open with its selection; closing hands the end of the
    // session to ScreenCaptureSession through Closed.
    private void Save() { if (SaveRequested?.Invoke(Crop()) == true) Close(); }

    private void Copy() { if (CopyRequested?.Invoke(Crop()) == true) Close(); }

    /// <summary>
    /// The editor closes first, so the topmost full-screen window does not cover what the request
    /// opens.
    /// </summary>
    private void Recognize()
    {
        Close();
        MembershipRequested?.Invoke();
    }

    /// <summary>
    /// Releases the captured screen; ScreenCaptureSession closes the window before disposing it.
    /// </summary>
    public void Dispose() => _image.Source = null;
}
