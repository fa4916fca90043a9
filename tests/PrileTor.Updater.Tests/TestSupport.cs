namespace WELVORO.Windows.Updater.Tests;

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Windows.Updates;

/// <summary>A fresh temporary folder per test instance, removed afterwards.</summary>
public abstract class TempFolder : IDisposable
{
    /// <summary>
    /// A GUID per instance keeps tests running in parallel out of each other's folders.
    /// </summary>
    protected readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "priletor-updater-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(Root, recursive: true);
    protected string At(string relative) => Path.Combine(Root, relative);
}

static class Pkg
{
    public const string Version = "6.20261214.1";
    /// <summary>
    /// The Unix mode sits in the upper 16 bits of the zip external attributes, so the int comes out
    /// negative. That is the intended bit pattern.
    /// </summary>
    public const int FileMode = 0x81A4 << 16; // regular file, 0644
    public const int DirectoryMode = 0x41ED << 16; // directory, 0755
    public static readonly string[] Required = [
        "app/PrileTor.exe", "app/PrileTor.dll", "app/PrileTor.deps.json", "app/PrileTor.runtimeconfig.json", "app/coreclr.dll",
        "app/Updater/PrileTor.Updater.exe", "app/Updater/PrileTor.Updater.dll", "app/Updater/PrileTor.Updater.deps.json",
        "app/Updater/PrileTor.Updater.runtimeconfig.json", "app/Updater/coreclr.dll", "如影随形背单词.exe", "app/priletor-program.txt"];

    /// <summary>
    /// Each file's content is the tag, a colon and its path, e.g. "old:app/coreclr.dll". Different
    /// tags therefore give different hashes for the same path.
    /// </summary>
    public static Dictionary<string, byte[]> Files(string tag, params string[] extra) =>
        Required.Concat(extra).ToDictionary(path => path, path => Encoding.UTF8.GetBytes(tag + ":" + path));

    // Lower-case hex, so the helper's comparison with its upper-case ToHexString must ignore case.
    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static ProgramManifest Manifest(IDictionary<string, byte[]> files, string version = Version) =>
        new(version, files.Select(file => new ProgramFile(file.Key, file.Value.Length, Hash(file.Value))).ToArray(), PackageLayout.Launcher);

    public static byte[] Json(ProgramManifest manifest) => JsonSerializer.SerializeToUtf8Bytes(manifest, UpdateInstallRequest.JsonOptions);

    public static void WriteTree(string root, IDictionary<string, byte[]> files, ProgramManifest? manifest)
    {
        // With a null manifest the tree has no manifest file. Otherwise the manifest is written
        // beside the files under its package name.
        foreach (var (path, data) in manifest is null ? files : files.Append(new(PackageSafety.ManifestName, Json(manifest))))
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, data);
        }
    }

    public static List<(string Name, byte[] Data, int Attributes)> Entries(IDictionary<string, byte[]> files, byte[]? manifest) =>
        [.. files.Select(file => (file.Key, file.Value, FileMode)), .. manifest is null ? [] : new[] { (PackageSafety.ManifestName, manifest, FileMode) }];

    public static string Zip(string path, IEnumerable<(string Name, byte[] Data, int Attributes)> entries)
    {
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data, attributes) in entries)
        {
            var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            entry.ExternalAttributes = attributes;
            // An empty file is still written as an entry. It just has no content stream opened.
            if (data.Length > 0) using (var stream = entry.Open()) stream.Write(data);
        }
        return path;
    }
}
