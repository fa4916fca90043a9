/*
 * Validates update packages and installs their files. Extract checks every zip entry's name, link
 * flags, size and compression ratio before writing anything, unpacks into a new staging directory,
 * and then checks each file against a JSON manifest of paths, byte counts and SHA-256 hashes.
 * Every filesystem path is built through Under, which rejects malformed relative names, paths that
 * escape the root, and paths that pass through reparse points. ValidateBinaries and Extract both
 * load the staged manifest through ReadManifest. ReplaceFiles uses the previous and incoming
 * manifests to decide which install files it may overwrite or delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using WELVORO.Windows.Configuration;

namespace WELVORO.Windows.Updater;

static class PackageSafety
{
    /// <summary>
    /// Files a manifest must list, each checked under the "app/" prefix; the Updater entries live
    /// in a subfolder of it.
    /// </summary>
    static readonly string[] Required = [
        "PrileTor.exe", "PrileTor.dll", "PrileTor.deps.json",
        "PrileTor.runtimeconfig.json", "coreclr.dll",
        "Updater/PrileTor.Updater.exe", "Updater/PrileTor.Updater.dll", "Updater/PrileTor.Updater.deps.json",
        "Updater/PrileTor.Updater.runtimeconfig.json", "Updater/coreclr.dll"
    ];
    internal const string ManifestName = "app/program-files.json";
    /// <summary>
    /// 2 GiB, applied both to a single entry and to the running total of all entries.
    /// </summary>
    internal const long MaximumExpandedBytes = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// Caps both the number of archive entries and the number of manifest files.
    /// </summary>
    const int MaximumEntries = 10000;

    /// <summary>
    /// Returns the input unchanged if it is an acceptable slash-separated relative path, and throws
    /// otherwise.
    /// </summary>
    internal static string RelativePath(string value)
    {
        // Rejecting backslashes, a leading slash and colons rules out rooted paths,
        // drive-qualified paths and alternate-stream syntax, so '/' is the only separator left to
        // split on.
        if (string.IsNullOrEmpty(value) || value.Length > 240 || value.Contains('\\') || value.StartsWith('/') || value.Contains(':') || value.Any(char.IsControl))
            throw new InvalidDataException("安装包路径无效。");
        foreach (var part in value.Split('/'))
        {
            // Each segment must be non-empty, must not be "." or "..", and must not end in a dot
            // or space. It also must not be a Windows reserved device name, even with an extension
            // such as "nul.txt", and must not match the deny-list pattern; for example,
            // "app/x.log" or "app/tokens/a" throws.
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                part.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 ||
                Regex.IsMatch(part, @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])(?:[ .]|$)", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(part, @"(\AState\z|fixture|credential|session|cookie|token|secret|\.log\z|\A\.env|\A\._|\A\.git|\A\.build|\Asettings|development|localintegration|runtimeconfig\.dev)", RegexOptions.IgnoreCase))
                throw new InvalidDataException("安装包包含禁止路径。");
        }
        return value;
    }
    internal static void AssertUnlinked(string path)
    {
        // Walks from the full path up through each parent until GetDirectoryName returns null at
        // the root, and rejects any component that is a reparse point.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            // A component that does not exist yet cannot be a link, so missing files and
            // directories are skipped.
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("更新路径不得经过链接。");
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }
    /// <summary>
    /// Resolves a validated relative path beneath root and returns the absolute path.
    /// </summary>
    internal static string Under(string root, string relative)
    {
        RelativePath(relative);
        // The trailing separator keeps a sibling such as "C:\stage2" from passing the prefix test
        // for root "C:\stage".
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新路径越界。");
        AssertUnlinked(full);
        return full;
    }

    /// <summary>
    /// Loads and validates the manifest stored at ManifestName inside directory; when
    /// expectedVersion is given, the manifest's version must equal it.
    /// </summary>
    internal static ProgramManifest ReadManifest(string directory, string? expectedVersion = null)
    {
        var path = Under(directory, ManifestName);
        if (new FileInfo(path).Length > 4L * 1024 * 1024) throw new InvalidDataException("程序清单过大。");
        var manifest = JsonSerializer.Deserialize<ProgramManifest>(File.ReadAllText(path), WELVORO.Windows.Updates.UpdateInstallRequest.JsonOptions)
            ?? throw new InvalidDataException("缺少程序清单。");
        // The manifest must list between 1 and 10000 files.
        if (!WELVORO.Windows.Updates.UpdateInstallRequest.IsVersion(manifest.Version) || (expectedVersion is not null && manifest.Version != expectedVersion) || manifest.Files is null || manifest.Files.Length > MaximumEntries || manifest.Files.Length == 0)
            throw new InvalidDataException("程序清单版本或数量无效。");
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in manifest.Files)
        {
            // The manifest may not list itself, either at its real path or by its bare file name.
            if (entry is null || entry.Bytes < 0 || entry.Bytes > MaximumExpandedBytes || !WELVORO.Windows.Updates.UpdateInstallRequest.IsHash(entry.Sha256) ||
                string.Equals(entry.Path, ManifestName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Path, "program-files.json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("程序清单条目无效。");
            // AddPath rejects duplicate paths, including ones that differ only in case, and paths
            // where a file and a directory collide.
            AddPath(paths, RelativePath(entry.Path), directory: false);
            // checked makes an overflowing sum throw instead of wrapping past the limit.
            total = checked(total + entry.Bytes);
            if (total > MaximumExpandedBytes) throw new InvalidDataException("程序清单超出大小限制。");
        }
        if (manifest.Layout != PackageLayout.Launcher) throw new InvalidDataException("不支持的程序目录布局。");
        // Each required name must be recorded as a file, not only as a parent directory of other
        // entries.
        foreach (var required in Required.Select(path => "app/" + path).Concat([InstallationLayout.LauncherName, "app/priletor-program.txt"]))
            if (!paths.TryGetValue(required, out var isDirectory) || isDirectory) throw new InvalidDataException("程序包不完整。");
        return manifest;
    }

    /// <summary>
    /// Records every prefix of path in paths: intermediate segments as directories, and the last
    /// segment as a file unless directory is true. For example, "app/a/b.dll" adds "app" and
    /// "app/a" as directories and "app/a/b.dll" as a file. A later "app/a" file then conflicts, and
    /// "App/x" fails the case check.
    /// </summary>
    static void AddPath(Dictionary<string, bool> paths, string path, bool directory)
    {
        var parts = path.Split('/');
        string current = "";
        for (var index = 0; index < parts.Length; index++)
        {
            current = current.Length == 0 ? parts[index] : current + "/" + parts[index];
            var shouldBeDirectory = index < parts.Length - 1 || directory;
            if (paths.TryGetValue(current, out var existingDirectory))
            {
                if (!existingDirectory || !shouldBeDirectory) throw new InvalidDataException("程序路径冲突。");
                // The dictionary ignores case, so this compares the stored key ordinally to catch
                // spellings that differ only in case.
                if (paths.Keys.First(key => string.Equals(key, current, StringComparison.OrdinalIgnoreCase)) != current)
                    throw new InvalidDataException("程序路径大小写冲突。");
            }
            else paths.Add(current, shouldBeDirectory);
        }
    }

    internal static ProgramManifest Extract(string zipPath, string stagingDirectory, string version)
    {
        // The staging path must not pass through a link and must not already exist, so no leftover
        // content can mix with extracted files.
        AssertUnlinked(stagingDirectory);
        if (Directory.Exists(stagingDirectory) || File.Exists(stagingDirectory))
            throw new IOException("解包目录必须是本次全新目录。");
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > MaximumEntries || archive.Entries.Count == 0) throw new InvalidDataException("安装包条目过多。");
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        // The first pass validates every entry before anything is written to disk.
        foreach (var entry in archive.Entries)
        {
            var directory = entry.FullName.EndsWith('/');
            var relative = RelativePath(directory ? entry.FullName[..^1] : entry.FullName);
            // The upper 16 bits hold a Unix st_mode. Only a regular file (0x8000), a directory
            // (0x4000) or no type at all is allowed, and the Windows reparse-point attribute bit
            // 0x400 is refused.
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            if ((entry.ExternalAttributes & 0x400) != 0 || (mode != 0 && mode != (directory ? 0x4000 : 0x8000)) || !files.Add(relative))
                throw new InvalidDataException("安装包包含链接或重复路径。");
            AddPath(paths, relative, directory);
            total = checked(total + entry.Length);
            // Limits the decompression ratio. A 1,000-byte compressed entry may expand to at most
            // 1 MiB, because 200,000 is below the 1 MiB floor, while a 10,000-byte one may expand
            // to 2,000,000 bytes.
            if (total > MaximumExpandedBytes || entry.Length > MaximumExpandedBytes || entry.Length > Math.Max(1024L * 1024, entry.CompressedLength * 200) || (directory && entry.Length != 0))
                throw new InvalidDataException("安装包解压大小异常。");
        }
        if (!paths.TryGetValue(ManifestName, out var manifestIsDirectory) || manifestIsDirectory) throw new InvalidDataException("安装包缺少程序清单。");
        Directory.CreateDirectory(stagingDirectory);
        foreach (var entry in archive.Entries)
        {
            if (entry.FullName.EndsWith('/')) continue;
            // Entry names were validated in the first pass; Under resolves them again against the
            // stage and re-checks for links.
            var destination = Under(stagingDirectory, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            AssertUnlinked(destination);
            using var source = entry.Open();
            // CreateNew throws if the file already exists, so nothing in the stage is overwritten.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            CopyBounded(source, output, entry.Length);
        }
        var manifest = ReadManifest(stagingDirectory, version);
        // Archive files must be exactly the manifest's files plus the manifest itself; together
        // with the hash loop below, no unlisted file can remain.
        if (archive.Entries.Count(entry => !entry.FullName.EndsWith('/')) != manifest.Files.Length + 1)
            throw new InvalidDataException("安装包存在清单外的文件。");
        foreach (var expected in manifest.Files)
        {
            using var stream = File.OpenRead(Under(stagingDirectory, expected.Path));
            if (stream.Length != expected.Bytes || !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).Equals(expected.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("程序文件摘要不匹配。");
        }
        return manifest;
    }

    /// <summary>
    /// Copies input to output and throws as soon as more than expected bytes arrive, or at the end
    /// if fewer arrived.
    /// </summary>
    internal static void CopyBounded(Stream input, Stream output, long expected)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = input.Read(buffer)) != 0)
        {
            copied = checked(copied + read);
            if (copied > expected) throw new InvalidDataException("文件超出声明大小。");
            output.Write(buffer, 0, read);
        }
        if (copied != expected) throw new InvalidDataException("文件不完整。");
    }

    /// <summary>
    /// Requires each key executable, DLL and the launcher to carry ProductVersion equal to version
    /// and to be a PE image for x64.
    /// </summary>
    internal static void ValidateBinaries(string stage, string version)
    {
        var manifest = ReadManifest(stage, version);
        var prefix = ProgramPrefix(manifest);
        InstallationLayout.ValidateRoot(stage);
        foreach (var path in new[] { "PrileTor.exe", "PrileTor.dll", "Updater/PrileTor.Updater.exe", "Updater/PrileTor.Updater.dll" }
            .Select(path => prefix + path)
            .Concat([InstallationLayout.LauncherName]))
        {
            var physical = Under(stage, path);
            if (FileVersionInfo.GetVersionInfo(physical).ProductVersion != version)
                throw new InvalidDataException("程序版本与指定目标不符。");
            using var reader = new BinaryReader(File.OpenRead(physical));
            // 0x5A4D is the "MZ" DOS header. Offset 60 holds e_lfanew, which points to the PE
            // header.
            if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("程序不是 PE 文件。");
            reader.BaseStream.Position = 60;
            var offset = reader.ReadInt32();
            // Six bytes must remain after the offset for the 4-byte "PE\0\0" signature and the
            // 2-byte machine field, where 0x8664 means AMD64.
            if (offset < 64 || offset > reader.BaseStream.Length - 6) throw new InvalidDataException("PE 文件无效。");
            reader.BaseStream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664)
                throw new InvalidDataException("程序不是 Windows x64。");
        }
    }

    internal static string ProgramPrefix(ProgramManifest manifest)
    {
        // Returns the fixed "app/" prefix whatever the manifest holds.
        _ = manifest;
        return "app/";
    }
    internal static string EntryPoint(ProgramManifest manifest)
    {
        _ = manifest;
        return InstallationLayout.LauncherName;
    }
    /// <summary>
    /// Throws before anything is moved if an incoming path would land on a directory, or on an
    /// existing file that the previous manifest did not list.
    /// </summary>
    internal static void ValidateDestinations(string install, ProgramManifest previous, ProgramManifest incoming)
    {
        if (previous.Layout != PackageLayout.Launcher || incoming.Layout != PackageLayout.Launcher)
            throw new IOException("不支持此方向的目录布局变更；未替换现有程序或数据。");
        var oldPaths = previous.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in incoming.Files)
        {
            var destination = Under(install, file.Path);
            if (Directory.Exists(destination) || (File.Exists(destination) && !oldPaths.Contains(file.Path)))
                throw new IOException("目标位置存在非本程序管理的文件。");
            // Climbs from the destination's parent up to the install root, rejecting any ancestor
            // that exists as a file.
            for (var parent = Path.GetDirectoryName(destination); !string.Equals(parent, Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                if (string.IsNullOrEmpty(parent) || File.Exists(parent)) throw new IOException("目标目录冲突。");
        }
    }

    internal static void ReplaceFiles(string install, string stage, ProgramManifest previous, ProgramManifest incoming)
    {
        ValidateDestinations(install, previous, incoming);
        foreach (var item in incoming.Files)
        {
            var source = Under(stage, item.Path);
            var destination = Under(install, item.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            AssertUnlinked(destination);
            // Overwrite is allowed only for paths the previous manifest owned; otherwise File.Move
            // throws if a file is already there.
            var replacesPreviousFile = previous.Files.Any(file => string.Equals(file.Path, item.Path, StringComparison.OrdinalIgnoreCase));
            File.Move(source, destination, replacesPreviousFile);
        }
        // Removes files dropped from the new manifest, but only when their size and hash still
        // match the previous manifest, so a file altered on disk is left in place.
        foreach (var obsolete in previous.Files)
            if (!incoming.Files.Any(file => file.Path.Equals(obsolete.Path, StringComparison.OrdinalIgnoreCase)))
            {
                var destination = Under(install, obsolete.Path);
                AssertUnlinked(destination);
                if (File.Exists(destination) && new FileInfo(destination).Length == obsolete.Bytes &&
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(destination))).Equals(obsolete.Sha256, StringComparison.OrdinalIgnoreCase))
                    File.Delete(destination);
            }
        // The manifest is moved last, after every listed file has been placed and obsolete ones
        // handled.
        File.Move(Under(stage, ManifestName), Under(install, ManifestName), overwrite: true);
    }
}
