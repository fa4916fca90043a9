using System.IO;
using System.Text.Json;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Updates;

/// <summary>
/// Keeps the versions the learner dismissed in one JSON file. A missing file means none; a file
/// that can't be read as exactly {"ignored_versions": [strings]} throws and is left untouched.
/// </summary>
internal sealed class ClientUpdateStateStore(string path) : IClientUpdateStateStore
{
    public IReadOnlyCollection<string> LoadIgnoredVersions()
    {
        // Checked before reading so a linked file is never followed.
        RejectLink();
        string text;
        try { text = File.ReadAllText(path); }
        catch (FileNotFoundException) { return []; }
        using JsonDocument document = JsonDocument.Parse(text);
        Wire.UniqueFields(document.RootElement);
        Wire.Keys(document.RootElement, ["ignored_versions"]);
        return Wire.Array(Wire.Get(document.RootElement, "ignored_versions")).Select(Wire.Text).ToArray();
    }

    public void SaveIgnoredVersions(IReadOnlyCollection<string> versions)
    {
        RejectLink();
        // A unique name with CreateNew never reuses or overwrites an existing temp file.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $"update-preferences-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream file = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, new { ignored_versions = versions });
                // On disk before the move, so the replaced file never points at unwritten data.
                file.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private void RejectLink()
    {
        try
        {
            // A missing file is allowed here; only an existing reparse point is refused.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("更新偏好文件不能指向目录外。");
        }
        catch (FileNotFoundException) { }
    }
}
