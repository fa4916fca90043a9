/*
 * Works out the client root from the directory a program runs in. ResolveRoot returns a plain
 * directory unchanged. For an internal "app" directory, it returns the parent, but only after
 * ValidateRoot has checked the marker file and the required program files there. AssertUnlinked
 * backs both by refusing any path that passes through a reparse point.
 */
namespace WELVORO.Windows.Configuration;

using System.IO;

/// <summary>发布布局只在根目录放 Launcher；内部程序放到 app\。</summary>
internal static class InstallationLayout
{
    internal const string LauncherName = "如影随形背单词.exe";
    internal const string ProgramMarkerName = "priletor-program.txt";
    /// <summary>
    /// ValidateRoot compares this 28-character length with the file's byte length before reading
    /// it, so a byte order mark, an extra newline or an oversized file is rejected.
    /// </summary>
    internal const string ProgramMarkerContent = "PrileTor internal program 1\n";
    internal const string ProgramRelativePath = "app/PrileTor.exe";

    /// <summary>
    /// Example: "D:\X\app" holding the marker yields "D:\X" once that root validates; "D:\Y" with
    /// no marker and no app folder is returned unchanged.
    /// </summary>
    internal static string ResolveRoot(string programDirectory)
    {
        var given = Path.GetFullPath(programDirectory).TrimEnd(Path.DirectorySeparatorChar);
        AssertUnlinked(given);
        var parent = Path.GetDirectoryName(given);
        var markerPath = Path.Combine(given, ProgramMarkerName);
        var claimsInternal = string.Equals(Path.GetFileName(given), "app", StringComparison.OrdinalIgnoreCase);
        var hasLauncher = parent is not null && File.Exists(Path.Combine(parent, LauncherName));
        // With no marker and no "app" folder beside a launcher, the directory is its own root,
        // unless it is itself a launcher root that should have been entered through its app
        // folder.
        if (!File.Exists(markerPath) && !(claimsInternal && hasLauncher))
        {
            if (Directory.Exists(Path.Combine(given, "app")) && File.Exists(Path.Combine(given, LauncherName)))
                throw new IOException("内部程序位置与安装布局不符，请使用完整客户端目录。");
            return given;
        }
        // A marker in a directory not named app, or at the top of a drive, is rejected rather than
        // guessed at.
        if (!claimsInternal || parent is null) throw new IOException("内部程序目录无效。");
        ValidateRoot(parent);
        return parent;
    }

    internal static void ValidateRoot(string root)
    {
        AssertUnlinked(root);
        var marker = Path.Combine(root, "app", ProgramMarkerName);
        AssertUnlinked(marker);
        if (!File.Exists(marker) ||
            new FileInfo(marker).Length != ProgramMarkerContent.Length ||
            File.ReadAllText(marker) != ProgramMarkerContent)
            throw new IOException("内部程序布局标记不完整。");
        string[] required = [LauncherName, ProgramRelativePath, "app/PrileTor.dll", "app/PrileTor.deps.json",
            "app/PrileTor.runtimeconfig.json", "app/coreclr.dll"];
        foreach (var relative in required)
        {
            var file = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            AssertUnlinked(file);
            if (!File.Exists(file))
                throw new IOException("客户端程序文件不完整，请保留完整的 app 文件夹。");
        }
    }

    /// <summary>
    /// Walks from the full path up through each parent to the root; parts that don't exist yet are
    /// skipped, so paths about to be created can be checked, while other errors such as denied
    /// access propagate.
    /// </summary>
    internal static void AssertUnlinked(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("客户端路径不得经过目录或文件链接。");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }
}
