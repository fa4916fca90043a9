/*
 * Works out the client install root from the program's own directory and checks that the install
 * is complete. ResolveRoot treats the directory as an internal "app" folder if it holds the marker
 * file, or if it is named app and its parent holds the launcher. In that case the parent is
 * validated with ValidateRoot and returned; otherwise the program directory itself is returned.
 * Paths are first passed through AssertUnlinked, which rejects any path that runs through a
 * reparse point.
 */
using System.IO;

namespace WELVORO.Windows.Configuration;

internal static class InstallationLayout
{
    internal const string LauncherName = "如影随形背单词.exe", ProgramMarkerName = "priletor-program.txt",
        ProgramMarkerContent = "PrileTor internal program 1\n", ProgramRelativePath = "app/PrileTor.exe";

    internal static string ResolveRoot(string programDirectory)
    {
        // The trailing separator is trimmed so that GetFileName and GetDirectoryName see the
        // folder itself. For example, "C:\X\app\" becomes "C:\X\app", with name "app" and parent
        // "C:\X".
        var fullProgramPath = Path.GetFullPath(programDirectory).TrimEnd(Path.DirectorySeparatorChar);
        AssertUnlinked(fullProgramPath);
        var parent = Path.GetDirectoryName(fullProgramPath);
        var marker = Path.Combine(fullProgramPath, ProgramMarkerName);
        var directInternal = string.Equals(Path.GetFileName(fullProgramPath), "app", StringComparison.OrdinalIgnoreCase);
        var internalLayout = File.Exists(marker) ||
            (directInternal && parent is not null && File.Exists(Path.Combine(parent, LauncherName)));
        if (!internalLayout)
        {
            // Preserve flat development/test layouts, but never infer missing program files from them.
            if (Directory.Exists(Path.Combine(fullProgramPath, "app")) && File.Exists(Path.Combine(fullProgramPath, LauncherName)))
                throw new IOException("内部程序位置与安装布局不符，请使用完整客户端目录。");
            return fullProgramPath;
        }
        // A marker found in a folder not named app ends up here and fails.
        if (!directInternal || parent is null)
            throw new IOException("内部程序目录无效。");
        ValidateRoot(parent);
        return parent;
    }

    internal static void ValidateRoot(string root)
    {
        AssertUnlinked(root);
        var markerPath = Path.Combine(root, "app", ProgramMarkerName);
        AssertUnlinked(markerPath);
        // A marker of the wrong size is rejected before its text is read. The content is ASCII, so
        // its byte and char counts match.
        if (!File.Exists(markerPath) || new FileInfo(markerPath).Length != ProgramMarkerContent.Length ||
            File.ReadAllText(markerPath) != ProgramMarkerContent)
        {
            throw new IOException("内部程序布局标记不完整。");
        }
        foreach (var relative in new[]
        {
            LauncherName,
            ProgramRelativePath,
            "app/PrileTor.dll",
            "app/PrileTor.deps.json",
            "app/PrileTor.runtimeconfig.json",
            "app/coreclr.dll"
        })
        {
            var required = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            AssertUnlinked(required);
            if (!File.Exists(required))
                throw new IOException("客户端程序文件不完整，请保留完整的 app 文件夹。");
        }
    }

    internal static void AssertUnlinked(string path)
    {
        // Every ancestor up to the volume root is checked, and entries that do not exist are
        // skipped by the catches.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("客户端路径不得经过目录或文件链接。");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
