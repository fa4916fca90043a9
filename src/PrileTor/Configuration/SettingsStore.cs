using WELVORO.Windows.Models;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Windows.Configuration;

sealed class SessionStateException : IOException
{
    public SessionStateException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Loads and saves the local snapshot; a missing file loads as defaults, while a bad root, schema
/// or login flag throws and the file is left untouched.
/// </summary>
public sealed class SettingsStore
{
    public LocalState Load()
    {
        // Checked before reading so a linked settings file is never followed.
        RejectLink();
        string text;
        try { text = File.ReadAllText(AppPaths.SettingsFile); }
        catch (FileNotFoundException) { return new(); }
        using JsonDocument doc = JsonDocument.Parse(text);
        // Duplicate keys are rejected before any field is read.
        Wire.UniqueFields(doc.RootElement);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("settings", out JsonElement complete))
            throw new JsonException("本机设置缺少完整快照。");
        if (complete.ValueKind != JsonValueKind.Object) throw new JsonException("本机设置快照无效。");
        // A missing schema_version is accepted; a present one must be an integer from 1 to 11.
        if (complete.TryGetProperty("schema_version", out JsonElement version) &&
            (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int schema) || schema is < 1 or > 11))
            throw new JsonException("本机设置版本无效。");
        // Preserve this revision's known fields, then sanitize only the changed
        // value. A malformed container cannot delete every switch, nor can an
        // unrelated bad field reset hold, capture, pronunciation and updates.
        JsonObject values = JsonSerializer.SerializeToNode(new ClientSettings(), ClientSettings.Json)!.AsObject();
        foreach (JsonProperty item in complete.EnumerateObject())
        {
            // Unknown names are dropped, so only fields the current ClientSettings serializes can
            // be carried over.
            if (item.Name == "schema_version" || !values.ContainsKey(item.Name)) continue;
            // Each field is tried on a copy, so a value that fails validation leaves the
            // previously accepted fields in place.
            JsonObject candidate = (JsonObject)values.DeepClone();
            candidate[item.Name] = JsonNode.Parse(item.Value.GetRawText());
            try
            {
                JsonSerializer.Deserialize<ClientSettings>(candidate, ClientSettings.Json)!.Validate();
                values = candidate;
            }
            catch (JsonException) { }
        }
        ClientSettings settings = JsonSerializer.Deserialize<ClientSettings>(values, ClientSettings.Json)!;
        JsonElement root = doc.RootElement;
        JsonElement gate = Wire.Get(root, "requires_explicit_login");
        // An absent flag reads as false, but any non-boolean value throws instead of being
        // guessed.
        if (gate.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.True or JsonValueKind.False))
            throw new JsonException("本机登录闸门格式无效，原文件已保留。");
        bool gateValue = gate.ValueKind == JsonValueKind.True;
        JsonElement recovery = Wire.Get(root, "login_recovery_allowed");
        if (recovery.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.True or JsonValueKind.False))
            throw new JsonException("本机登录恢复标记格式无效，原文件已保留。");
        return new()
        {
            Settings = settings,
            RequiresExplicitLogin = gateValue,
            LoginRecoveryAllowed = recovery.ValueKind == JsonValueKind.True,
            FloatingWindowEnabled = ReadField("floating_window_enabled", true),
            Paused = ReadField("paused", false),
            FontFamily = ReadField("font_family", "Segoe UI", value =>
            {
                try { FloatingSettingsPatch.ValidateFont(value); return true; }
                catch (JsonException) { return false; }
            }),
            FixedWindow = Placement("fixed_window"),
            FollowWindow = Placement("follow_window"),
            ExpandedWidth = ReadField("expanded_width", 360.0,
                value => double.IsFinite(value) && value is >= 176.0 and <= 16000.0),
            ExpandedHeight = ReadField("expanded_height", 260.0,
                value => double.IsFinite(value) && value is >= 112.0 and <= 16000.0)
        };

        // A damaged optional element must not reset hold, capture, pronunciation or updates.
        T ReadField<T>(string name, T fallback, Func<T, bool>? valid = null)
        {
            // A missing field, null, a deserialization error or a failed check all yield the
            // fallback.
            if (!root.TryGetProperty(name, out JsonElement element)) return fallback;
            try { T? value = JsonSerializer.Deserialize<T>(element, ClientSettings.Json); return value is not null && (valid?.Invoke(value) ?? true) ? value : fallback; }
            catch (JsonException) { return fallback; }
        }
        WindowPlacement? Placement(string name)
        {
            // Both x and y must be 32-bit integers before the whole placement is deserialized;
            // otherwise the placement is null.
            if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.Object ||
                !element.TryGetProperty("x", out JsonElement x) || x.ValueKind != JsonValueKind.Number || !x.TryGetInt32(out int _) ||
                !element.TryGetProperty("y", out JsonElement y) || y.ValueKind != JsonValueKind.Number || !y.TryGetInt32(out int _))
                return null;
            return ReadField<WindowPlacement?>(name, null);
        }
    }

    public void Save(LocalState candidate)
    {
        // Validation runs before any file is created, so a rejected snapshot never replaces the
        // current file.
        candidate.Settings.Validate();
        FloatingSettingsPatch.ValidateFont(candidate.FontFamily);
        RejectLink();
        WriteAtomically(AppPaths.SettingsFile, file => JsonSerializer.Serialize(file, candidate, ClientSettings.Json));
    }

    /// <summary>
    /// Writes through a fresh temp file beside the target, then moves it over the target. The
    /// session and update-preference stores write the same way.
    /// </summary>
    internal static void WriteAtomically(string path, Action<FileStream> write)
    {
        // A unique name with CreateNew never reuses or overwrites an existing temp file.
        string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, $"{Path.GetFileNameWithoutExtension(path)}-{Guid.NewGuid():N}.tmp");
        try
        {
            using (FileStream file = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(file);
                // Flushed to disk before the move so the replaced file never points at unwritten
                // data.
                file.Flush(true);
            }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static void RejectLink() => RejectLink(AppPaths.SettingsFile, "设置文件不能指向目录外。");

    internal static void RejectLink(string path, string message)
    {
        try
        {
            // A missing file is allowed here; only an existing reparse point is refused.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException(message);
        }
        catch (FileNotFoundException) { }
    }
}
