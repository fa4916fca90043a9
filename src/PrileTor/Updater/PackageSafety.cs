/*
 * Validates and installs update packages for a Windows x64 program. Extract checks each ZIP
 * entry's path, type and size before writing anything, unpacks into a fresh staging directory,
 * then reads the JSON manifest and checks each listed file's length and SHA-256. ValidateBinaries
 * checks product versions and PE headers of the main binaries in the stage. ReplaceFiles then
 * moves staged files into the install directory after ValidateDestinations, and deletes old files
 * only when they still match the previous manifest. RelativePath, Under and AssertUnlinked are
 * used at each step so targets stay inside their root and pass through no existing reparse point.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Updates;

namespace WELVORO.Windows.Updater;

internal static class PackageSafety
{
    /// <summary>
    /// Path of the manifest both inside the archive and in an unpacked directory. It is excluded
    /// from its own file list, so a valid archive holds exactly one more file than the manifest
    /// lists.
    /// </summary>
    internal const string ManifestName = "app/program-files.json";
    /// <summary>
    /// Ceiling of 2 GiB (2^31 bytes) on the summed sizes of manifest entries and of archive
    /// entries.
    /// </summary>
    internal const long MaximumExpandedBytes = 2147483648L;
    /// <summary>
    /// Files that must be present as files, relative to the "app/" prefix; ReadManifest also
    /// requires the launcher and "app/priletor-program.txt".
    /// </summary>
    private static readonly string[] Required = ["PrileTor.exe", "PrileTor.dll", "PrileTor.deps.json", "PrileTor.runtimeconfig.json", "coreclr.dll", "Updater/PrileTor.Updater.exe", "Updater/PrileTor.Updater.dll", "Updater/PrileTor.Updater.deps.json", "Updater/PrileTor.Updater.runtimeconfig.json", "Updater/coreclr.dll"];
    private const int MaximumEntries = 10000;

    /// <summary>
    /// Accepts only a forward-slash relative path of at most 240 characters and returns it
    /// unchanged, throwing otherwise. Each segment must be non-empty, not "." or "..", must not end
    /// in a dot or space, and must have no Windows-reserved characters. It may not be a device
    /// name, even with an extension such as "nul.txt", and may not match the listed names such as
    /// logs, env files, git folders or settings.
    /// </summary>
    internal static string RelativePath(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 240 || value.Contains('\\') || value.StartsWith('/') || value.Contains(':') || value.Any(char.IsControl)) throw new InvalidDataException("安装包路径无效。");
        foreach (var segment in value.Split('/'))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' ') || segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 || Regex.IsMatch(segment, """\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])(?:[ .]|$)""", RegexOptions.IgnoreCase) || Regex.IsMatch(segment, """(\AState\z|fixture|credential|session|cookie|token|secret|\.log\z|\A\.env|\A\._|\A\.git|\A\.build|\Asettings|development|localintegration|runtimeconfig\.dev)""", RegexOptions.IgnoreCase)) throw new InvalidDataException("安装包包含禁止路径。");
        }
        return value;
    }

    internal static void AssertUnlinked(string path)
    {
        // Walks from the full path up through each parent until GetDirectoryName returns null past
        // the root.
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            try
            {
                // Missing components are skipped, so a path that does not exist yet passes; only
                // existing entries marked as reparse points fail.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("更新路径不得经过链接。");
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
    /// Maps a validated manifest path onto root and returns the full target path. The root gets
    /// exactly one trailing separator so that, for example, root "C:\App" cannot accept
    /// "C:\AppData\x" through a prefix match.
    /// </summary>
    internal static string Under(string root, string relative)
    {
        RelativePath(relative);
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新路径越界。");
        AssertUnlinked(target);
        return target;
    }

    internal static ProgramManifest ReadManifest(string directory, string? expectedVersion = null)
    {
        var path = Under(directory, ManifestName);
        // 4 MiB cap before the whole file is read into memory.
        if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException("程序清单过大。");
        var manifest = JsonSerializer.Deserialize<ProgramManifest>(File.ReadAllText(path), UpdateInstallRequest.JsonOptions) ?? throw new InvalidDataException("缺少程序清单。");
        // Rejects a bad version, a mismatch with expectedVersion when one is given, and a missing,
        // empty or over-10000 file list.
        if (!UpdateInstallRequest.IsVersion(manifest.Version) || expectedVersion != null && manifest.Version != expectedVersion || manifest.Files == null || manifest.Files.Length is > MaximumEntries or 0) throw new InvalidDataException("程序清单版本或数量无效。");
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            // Each entry needs a size from zero up to the cap and a well-formed hash, and it may
            // not name the manifest itself, with or without the "app/" prefix.
            if (file == null || file.Bytes < 0 || file.Bytes > MaximumExpandedBytes || !UpdateInstallRequest.IsHash(file.Sha256) || string.Equals(file.Path, ManifestName, StringComparison.OrdinalIgnoreCase) || string.Equals(file.Path, "program-files.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("程序清单条目无效。");
            // AddPath rejects duplicates and file/directory clashes, so "app/a" and "app/a/b"
            // cannot both be listed as files.
            AddPath(paths, RelativePath(file.Path), false);
            // checked makes long overflow throw instead of wrapping below the limit check.
            total = checked(total + file.Bytes);
            if (total > MaximumExpandedBytes) throw new InvalidDataException("程序清单超出大小限制。");
        }
        if (manifest.Layout != 1) throw new InvalidDataException("不支持的程序目录布局。");
        // Each required path must be recorded as a file, not only as the parent directory of
        // another entry.
        foreach (var required in Required.Select(path => "app/" + path).Concat([InstallationLayout.LauncherName, "app/priletor-program.txt"])) if (!paths.TryGetValue(required, out var isDirectory) || isDirectory) throw new InvalidDataException("程序包不完整。");
        return manifest;
    }

    /// <summary>
    /// Records the path and each ancestor, with true marking directories. A name may repeat only
    /// when both uses are directories spelled with identical case; for example "app/x" followed by
    /// "App/y" fails, because "App" matches "app" only when case is ignored.
    /// </summary>
    private static void AddPath(Dictionary<string, bool> paths, string path, bool directory)
    {
        var parts = path.Split('/');
        var current = "";
        for (var index = 0; index < parts.Length; index++)
        {
            current = current.Length == 0 ? parts[index] : current + "/" + parts[index];
            var isDirectory = index < parts.Length - 1 || directory;
            if (paths.TryGetValue(current, out var existing))
            {
                if (!existing || !isDirectory) throw new InvalidDataException("程序路径冲突。");
                if (paths.Keys.First(key => string.Equals(key, current, StringComparison.OrdinalIgnoreCase)) != current)
                    throw new InvalidDataException("程序路径大小写冲突。");
            }
            else paths.Add(current, isDirectory);
        }
    }

    /// <summary>
    /// Order matters: the whole archive is vetted in a first pass before the staging directory
    /// exists. Files are written in a second pass, and only then is the manifest read and each
    /// listed file hashed.
    /// </summary>
    internal static ProgramManifest Extract(string zipPath, string stagingDirectory, string version)
    {
        AssertUnlinked(stagingDirectory);
        // Requiring a new directory means no leftover file can be overwritten or counted as part
        // of this package.
        if (Directory.Exists(stagingDirectory) || File.Exists(stagingDirectory)) throw new IOException("解包目录必须是本次全新目录。");
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count is > MaximumEntries or 0) throw new InvalidDataException("安装包条目过多。");
        var paths = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            var directory = entry.FullName.EndsWith('/');
            var path = RelativePath(directory ? entry.FullName[..^1] : entry.FullName);
            // Unix file type lives in the high bits of ZIP external attributes;
            // a low DOS-directory bit must not weaken volumes or devices.
            var type = (entry.ExternalAttributes >> 16) & 0xF000;
            // 0x400 is the Windows reparse-point attribute. Unix type 0x4000 is a directory and
            // 0x8000 a regular file, and a zero type is accepted. Paths that differ only by case
            // count as duplicates.
            if ((entry.ExternalAttributes & 0x400) != 0 || type != 0 && type != (directory ? 0x4000 : 0x8000) || !seen.Add(path)) throw new InvalidDataException("安装包包含链接或重复路径。");
            AddPath(paths, path, directory);
            total = checked(total + entry.Length);
            // Stored entries may declare zero compressed bytes; keep a fixed
            // ceiling with a generous ratio for ordinary compressed entries.
            if (total > MaximumExpandedBytes || entry.Length > MaximumExpandedBytes || entry.Length > Math.Max(1024L * 1024, entry.CompressedLength * 200) || directory && entry.Length != 0) throw new InvalidDataException("安装包解压大小异常。");
        }
        // The manifest must exist as a file entry before anything is written to disk.
        if (!paths.TryGetValue(ManifestName, out var manifestDirectory) || manifestDirectory) throw new InvalidDataException("安装包缺少程序清单。");
        Directory.CreateDirectory(stagingDirectory);
        foreach (var entry in archive.Entries)
        {
            // Directory entries were already required to be empty; their folders are created as
            // parents of the files.
            if (entry.FullName.EndsWith('/')) continue;
            var output = Under(stagingDirectory, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            AssertUnlinked(output);
            using var input = entry.Open();
            // CreateNew throws if the file already exists.
            using var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The entry's declared length bounds the copy, so a stream that yields more or fewer
            // bytes fails.
            CopyBounded(input, file, entry.Length);
        }
        var manifest = ReadManifest(stagingDirectory, version);
        // Paths were already unique and each one is listed or is the manifest, so equal counts
        // plus the hash loop leave no unlisted file in the archive.
        if (archive.Entries.Count(entry => !entry.FullName.EndsWith('/')) != manifest.Files!.Length + 1) throw new InvalidDataException("安装包存在清单外的文件。");
        foreach (var file in manifest.Files!)
        {
            using var stream = File.OpenRead(Under(stagingDirectory, file.Path));
            if (stream.Length != file.Bytes || !Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("程序文件摘要不匹配。");
        }
        return manifest;
    }

    /// <summary>
    /// Copies in 80 KiB chunks. It throws as soon as more than expected bytes arrive, or at the end
    /// if fewer arrived, and output may already hold partial data when it throws.
    /// </summary>
    internal static void CopyBounded(Stream input, Stream output, long expected)
    {
        var buffer = new byte[80 * 1024];
        long copied = 0;
        int length;
        while ((length = input.Read(buffer)) != 0)
        {
            copied = checked(copied + length);
            if (copied > expected) throw new InvalidDataException("文件超出声明大小。");
            output.Write(buffer, 0, length);
        }
        if (copied != expected) throw new InvalidDataException("文件不完整。");
    }

    /// <summary>
    /// Requires the staged main and updater executables and libraries, plus the launcher, to report
    /// the target product version and to be PE images for machine type 0x8664.
    /// </summary>
    internal static void ValidateBinaries(string stage, string version)
    {
        var manifest = ReadManifest(stage, version);
        var prefix = ProgramPrefix(manifest);
        InstallationLayout.ValidateRoot(stage);
        foreach (var relative in new[] { "PrileTor.exe", "PrileTor.dll", "Updater/PrileTor.Updater.exe", "Updater/PrileTor.Updater.dll" }.Select(path => prefix + path).Concat([InstallationLayout.LauncherName]))
        {
            var path = Under(stage, relative);
            if (System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion != version) throw new InvalidDataException("程序版本与指定目标不符。");
            using var reader = new BinaryReader(File.OpenRead(path));
            // MZ/PE header and the single supported Windows x64 architecture.
            if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("程序不是 PE 文件。");
            // Offset 0x3C of the DOS header holds the offset of the PE header.
            reader.BaseStream.Position = 0x3C;
            var pe = reader.ReadInt32();
            // These bounds keep the four-byte signature and the two-byte machine field inside the
            // file.
            if (pe < 64 || pe > reader.BaseStream.Length - 6) throw new InvalidDataException("PE 文件无效。");
            reader.BaseStream.Position = pe;
            if (reader.ReadUInt32() != 0x0000_4550 || reader.ReadUInt16() != 0x8664) throw new InvalidDataException("程序不是 Windows x64。");
        }
    }

    internal static string ProgramPrefix(ProgramManifest manifest) => "app/";

    internal static string EntryPoint(ProgramManifest manifest) => InstallationLayout.LauncherName;

    /// <summary>
    /// Throws before anything is moved if the install holds data this program does not own. That
    /// covers a directory at an incoming file path, a file the previous manifest does not list, or
    /// a file where a parent directory must go. The parent walk stops at the install root.
    /// </summary>
    internal static void ValidateDestinations(string install, ProgramManifest previous, ProgramManifest incoming)
    {
        if (previous.Layout != 1 || incoming.Layout != 1) throw new IOException("不支持此方向的目录布局变更；未替换现有程序或数据。");
        var old = previous.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in incoming.Files)
        {
            var target = Under(install, file.Path);
            if (Directory.Exists(target) || File.Exists(target) && !old.Contains(file.Path)) throw new IOException("目标位置存在非本程序管理的文件。");
            for (var parent = Path.GetDirectoryName(target); !string.Equals(parent, Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
            {
                // An empty parent means the walk went past the root without matching it.
                if (string.IsNullOrEmpty(parent) || File.Exists(parent)) throw new IOException("目标目录冲突。");
            }
        }
    }

    /// <summary>
    /// Moves each staged file into place, then deletes previous files absent from the incoming
    /// list. The manifest is moved last, so it is replaced only after every file move has
    /// succeeded.
    /// </summary>
    internal static void ReplaceFiles(string install, string stage, ProgramManifest previous, ProgramManifest incoming)
    {
        ValidateDestinations(install, previous, incoming);
        foreach (var file in incoming.Files)
        {
            var source = Under(stage, file.Path);
            var target = Under(install, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            AssertUnlinked(target);
            var previousHasFile = previous.Files.Any(existing => string.Equals(existing.Path, file.Path, StringComparison.OrdinalIgnoreCase));
            // For new paths the overwrite flag is false, so the move fails if something appeared
            // there after validation.
            File.Move(source, target, previousHasFile);
        }
        foreach (var obsolete in previous.Files)
        {
            if (incoming.Files.Any(file => file.Path.Equals(obsolete.Path, StringComparison.OrdinalIgnoreCase))) continue;
            var target = Under(install, obsolete.Path);
            AssertUnlinked(target);
            // Deletes only when size and hash still match the previous manifest, which leaves
            // locally changed files in place.
            if (File.Exists(target) && new FileInfo(target).Length == obsolete.Bytes && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(target))).Equals(obsolete.Sha256, StringComparison.OrdinalIgnoreCase)) File.Delete(target);
        }
        File.Move(Under(stage, ManifestName), Under(install, ManifestName), true);
    }
}
