using System.Windows;

namespace WELVORO.Windows.UI;
/// <summary>
/// Tracks one home page load; a reveal counts only once, only after navigation finished, and only
/// for the token from the latest Begin.
/// </summary>
internal sealed class HomePageLoading
{
    private bool _closed = true, _navigationFinished;
    public string Token { get; private set; } = "";
    public bool CanReveal => !_closed && _navigationFinished;
    /// <summary>
    /// A fresh token invalidates measurement messages still in flight from an earlier load.
    /// </summary>
    public void Begin() { Token = Guid.NewGuid().ToString("N"); _navigationFinished = _closed = false; }
    public void NavigationFinished() => _navigationFinished = true;
    /// <summary>
    /// Closing on success makes any further Reveal with the same token return false.
    /// </summary>
    public bool Reveal(string token) { if (!CanReveal || token != Token) return false; _closed = true; return true; }
    public void Fail() => _closed = true;
}
internal static class HomeWindowLayout
{
    public const double DefaultWidth = 1036, DefaultHeight = 980;
    /// <summary>
    /// The two nested animation frames let layout settle before the home view is measured. The
    /// token is serialized as JSON so it lands in the script as a quoted literal.
    /// </summary>
    public static string MeasurementScript(string token) => "(() => {\n" +
        "  requestAnimationFrame(() => requestAnimationFrame(() => {\n" +
        "    const home = document.getElementById('homeView');\n" +
        "    const shell = document.querySelector('.shell');\n" +
        "    if (!home || home.hidden || !shell || location.hash === '#settings') return;\n" +
        "    const height = home.getBoundingClientRect().bottom - shell.getBoundingClientRect().top + shell.scrollTop;\n" +
        "    window.chrome.webview.postMessage({type:'rfwinInitialHomeMetrics', token:" + System.Text.Json.JsonSerializer.Serialize(token) + ",\n" +
        "      height:Math.ceil(height), viewport:window.innerHeight,\n" +
        "      width:Number(home.dataset.preferredWindowWidth) || window.innerWidth});\n" +
        "  }));\n" +
        "})();";
    /// <summary>
    /// Returns the current rectangle unchanged when any measurement is non-finite or non-positive,
    /// or when the visible area is empty.
    /// </summary>
    public static Rect Fit(Rect current, Rect visible, double documentHeight, double viewportHeight, double? preferredWidth = null)
    {
        if (!double.IsFinite(documentHeight) || !double.IsFinite(viewportHeight) ||
            documentHeight <= 0 || viewportHeight <= 0 || visible.Width <= 0 || visible.Height <= 0) return current;
        // Window chrome is the outer height minus the web viewport; for example a 1000-unit window
        // with a 960-unit viewport adds 40 units to the document height.
        double chrome = Math.Max(0, current.Height - viewportHeight);
        double height = Math.Min(visible.Height, documentHeight + chrome);
        double storedWidth = preferredWidth is > 0 && double.IsFinite(preferredWidth.Value) ? preferredWidth.Value : current.Width;
        // Missing caller metrics retain the window's current width.
        double width = Math.Min(Math.Min(current.Width, storedWidth), visible.Width);
        // Clamping X and Y with the fitted size keeps the whole window inside the visible area;
        // this assumes width and height do not exceed it, which the Min calls above ensure.
        return new(Math.Clamp(current.X, visible.Left, visible.Right - width),
            Math.Clamp(current.Y, visible.Top, visible.Bottom - height), width, height);
    }
}
