using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Native;
using WELVORO.Windows.Runtime;
using WELVORO.Windows.Web;

namespace WELVORO.Windows.UI;

/// <summary>
/// The main window: hosts the product's home page and answers its requests through the bridge.
/// Closing only hides it; the client lives on in the tray until App exits.
/// </summary>
internal sealed class MainWindow : Window, IDisposable
{
    private readonly AppRuntime _runtime;
    private readonly SettingsBridge _bridge;
    private readonly Action<ActivationRequest> _activate;
    private readonly WebView2 _web = new();
    private readonly NoticeCard _notice = new();
    private readonly TextBlock _status = new() { FontSize = 14, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Foreground = NoticeCard.Ink, Margin = new Thickness(32), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly HomePageLoading _loading = new();
    // Where to go once WebView2 is ready; requests that arrive earlier only remember their target.
    private Uri? _pending;
    private bool _disposed;

    /// <summary>
    /// activate receives the priletor:// links a page navigates to, so they take the same path as
    /// links that arrive from outside.
    /// </summary>
    public MainWindow(AppRuntime runtime, WebViewRuntimeCheckResult check, Action<ActivationRequest> activate)
    {
        _runtime = runtime;
        _bridge = new SettingsBridge(runtime);
        _activate = activate;
        Title = "如影随形背单词";
        Width = HomeWindowLayout.DefaultWidth; Height = HomeWindowLayout.DefaultHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Dismissing the card clears the runtime's last notice, so the same message can show again.
        _notice.Dismissed += () => _runtime.Report("");
        var page = new Grid();
        page.Children.Add(_web); page.Children.Add(_status);
        var layout = new DockPanel();
        DockPanel.SetDock(_notice, Dock.Top);
        layout.Children.Add(_notice); layout.Children.Add(page);
        Content = layout;
        SetState(WebViewInitializationStatus.NotStarted);
        Initialize(check);
    }

    /// <summary>
    /// Shows the window, on the settings view when asked; activate also brings it to the front.
    /// </summary>
    public void Open(bool settings, bool activate)
    {
        if (settings) Go(new Uri(ClientEnvironment.Home, "#settings"));
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (activate) Activate();
    }

    public async Task HandleDesktopLink(string link)
    {
        // Both runtime calls report their own failures as notices.
        if (DesktopLinks.IsStart(link)) await _runtime.StartLatestSelection();
        else if (DesktopLinks.AuthCode(link) is { } code) await _runtime.Authenticate(code, DesktopLinks.AuthPositionRequestId(link));
    }

    public void ShowNotice(string message) => _notice.SetMessage(message);

    /// <summary>
    /// Product pages open here; any other address goes to the browser.
    /// </summary>
    public void Navigate(Uri target)
    {
        if (!IsAllowed(target.AbsoluteUri)) { OpenInBrowser(target.AbsoluteUri); return; }
        Go(target);
        Open(false, true);
    }

    /// <summary>
    /// Only a home page on screen is reloaded; any other page loads the home afresh when the
    /// learner returns to it.
    /// </summary>
    public void ReloadHome()
    {
        if (_web.CoreWebView2 is { } core && IsHome(core.Source)) core.Reload();
    }

    /// <summary>
    /// Tells the page that the floating settings changed natively, so it shows the current values.
    /// </summary>
    public void NotifySettingsChanged()
    {
        if (!_disposed && _web.CoreWebView2 is { } core)
            core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "settingsChanged", settings = _runtime.FloatingSettings }));
    }

    private async void Initialize(WebViewRuntimeCheckResult check)
    {
        if (check.Status == WebViewRuntimeStatus.Missing) { SetState(WebViewInitializationStatus.RuntimeMissing); return; }
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDirectory);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (WebView2RuntimeNotFoundException) { SetState(WebViewInitializationStatus.RuntimeMissing); return; }
        catch (Exception error) when (WebViewRuntimeCheck.IsExpectedFailure(error)) { SetState(WebViewInitializationStatus.Failed); return; }
        if (_disposed) return;
        var core = _web.CoreWebView2;
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += (_, e) => { e.Handled = true; core.Navigate(e.Uri); };
        core.WebMessageReceived += OnWebMessage;
        SetState(WebViewInitializationStatus.Ready);
        core.Navigate((_pending ?? ClientEnvironment.Home).AbsoluteUri);
        _pending = null;
    }

    private void SetState(WebViewInitializationStatus state)
    {
        _status.Text = state switch
        {
            WebViewInitializationStatus.RuntimeMissing => "未检测到 Microsoft Edge WebView2 运行时，主界面无法显示。请安装 WebView2 运行时后重新启动客户端；托盘与悬浮窗仍可使用。",
            WebViewInitializationStatus.Failed => "主界面未能加载（WebView2 初始化失败）。请重新启动客户端；托盘与悬浮窗仍可使用。",
            WebViewInitializationStatus.NotStarted => "正在打开主界面…",
            _ => "",
        };
        _status.Visibility = state == WebViewInitializationStatus.Ready ? Visibility.Collapsed : Visibility.Visible;
        _web.Visibility = state == WebViewInitializationStatus.Ready ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Go(Uri target)
    {
        if (_web.CoreWebView2 is { } core) core.Navigate(target.AbsoluteUri);
        else _pending = target;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsAllowed(e.Uri))
        {
            // Each new page gets schema 8 until it sends the schema it reads.
            _bridge.ResetSettingsSchema();
            if (IsHome(e.Uri)) _loading.Begin(); else _loading.Fail();
            return;
        }
        e.Cancel = true;
        // A page that leads to a desktop link (the sign-in callback, start, position sync) is
        // handled here as if the link had come from outside.
        var request = new ActivationRequest("link", e.Uri);
        if (request.IsValid) _activate(request);
        else OpenInBrowser(e.Uri);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_disposed || _web.CoreWebView2 is not { } core || !IsHome(core.Source)) return;
        if (!e.IsSuccess) { _loading.Fail(); return; }
        _loading.NavigationFinished();
        _ = core.ExecuteScriptAsync(HomeWindowLayout.MeasurementScript(_loading.Token));
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json = e.WebMessageAsJson;
        if (FitToHome(json)) return;
        string? reply = await _bridge.Handle(json);
        if (reply is not null && !_disposed && _web.CoreWebView2 is { } core) core.PostWebMessageAsJson(reply);
    }

    /// <summary>
    /// Takes the home page's first measurement and fits the window to it, once per home load.
    /// Returns false when the message is not a measurement, so it goes to the bridge.
    /// </summary>
    private bool FitToHome(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String || type.GetString() != "rfwinInitialHomeMetrics") return false;
            if (!root.TryGetProperty("token", out var token) || token.ValueKind != JsonValueKind.String || !_loading.Reveal(token.GetString()!) || WindowState != WindowState.Normal) return true;
            var fitted = HomeWindowLayout.Fit(new Rect(Left, Top, Width, Height), SystemParameters.WorkArea,
                root.GetProperty("height").GetDouble(), root.GetProperty("viewport").GetDouble(), root.GetProperty("width").GetDouble());
            Left = fitted.X; Top = fitted.Y; Width = fitted.Width; Height = fitted.Height;
            return true;
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return true; }
    }

    private static bool IsHome(string raw)
        => Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Query) == ClientEnvironment.Home.AbsoluteUri;

    private static bool IsAllowed(string raw) => IsHome(raw) || DesktopLinks.IsBusinessPage(raw);

    private void OpenInBrowser(string raw)
    {
        // Only web addresses are handed to the browser; other schemes are dropped.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http")) return;
        try { AppRuntime.OpenBrowser(uri); }
        catch (Win32Exception) { _runtime.Report("未能打开浏览器，请重试。"); }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing hides the window; only App's shutdown (after Dispose) really closes it.
        if (!_disposed) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _web.Dispose();
    }
}
