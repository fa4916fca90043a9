using System.IO;

namespace WELVORO.Windows.Configuration;

public static class AppPaths
{
    /// <summary>
    /// Resolved once on first use; a layout failure is thrown from whichever access of InstallRoot
    /// comes first.
    /// </summary>
    private static readonly Lazy<string> Root = new(() => InstallationLayout.ResolveRoot(AppContext.BaseDirectory));

    /// <summary>Installation root containing the public launcher and internal program.</summary>
    public static string InstallRoot => Root.Value;

    /// <summary>Public product launcher, resolved from the fixed installation root.</summary>
    public static string LauncherPath =>
        Path.Combine(InstallRoot, File.Exists(Path.Combine(InstallRoot, InstallationLayout.LauncherName)) ? InstallationLayout.LauncherName : "PrileTor.exe");

    /// <summary>State subdirectory used for writable WebViews/temporary host files.</summary>
    public static string StateDirectory => Path.Combine(InstallRoot, "State");

    /// <summary>Persisted desktop learning session and local settings.</summary>
    public static string SettingsFile => Path.Combine(StateDirectory, "settings.json");

    /// <summary>WebView2 user-data directory (isolated from any other WebView2 application).</summary>
    public static string WebViewDirectory => Path.Combine(StateDirectory, "WebView2");

    /// <summary>Temporary files directory.</summary>
    public static string TempDirectory => Path.Combine(StateDirectory, "Temp");

    /// <summary>Ensure every writable State directory exists and none of them is a link.</summary>
    public static void Initialize()
    {
        // The whole ancestor chain is checked before creation, so the directory is never created
        // through a link in a parent.
        InstallationLayout.AssertUnlinked(StateDirectory);
        Directory.CreateDirectory(StateDirectory);
        // Checked again after creation because the directory may already have existed as a link.
        RejectLink(StateDirectory);
        Directory.CreateDirectory(WebViewDirectory);
        RejectLink(WebViewDirectory);
        Directory.CreateDirectory(TempDirectory);
        RejectLink(TempDirectory);
    }

    /// <summary>
    /// Only the given path itself is tested here; its ancestors were covered by the earlier
    /// ancestor-chain check.
    /// </summary>
    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("State 数据目录不能是指向其他位置的链接。");
    }
}
