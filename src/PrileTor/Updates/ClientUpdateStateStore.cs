using System.IO;
using System.Text.Json;
using WELVORO.Windows.Configuration;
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
        SettingsStore.WriteAtomically(path, file => JsonSerializer.Serialize(file, new { ignored_versions = versions }));
    }

    private void RejectLink() => SettingsStore.RejectLink(path, "更新偏好文件不能指向目录外。");
}
