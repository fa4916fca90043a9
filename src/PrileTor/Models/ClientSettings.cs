/*
 * Holds the client's display and behaviour settings as an immutable record and turns a JSON object
 * of schema version 1 to 11 into a version-11 instance. Parse checks the version and builds the
 * exact key set that version must carry. It rejects payloads whose keys differ, then deserializes
 * with the shared options. It fills fields that older versions lack from defaults or from
 * legacyBase, then calls Validate, which enforces ranges, colour format and shortcut rules.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace WELVORO.Windows.Models;

public sealed record ClientSettings
{
    /// <summary>
    /// Snake_case lower maps FollowCursor to follow_cursor, and Disallow makes deserialization
    /// throw on any JSON property with no matching member.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    /// <summary>
    /// Base key set that Parse adds to or removes from to get the keys required for each version;
    /// it holds 23 names.
    /// </summary>
    private static readonly HashSet<string> V8Keys = new(StringComparer.Ordinal)
    {
        "schema_version", "display_mode", "interval_seconds",
        "follow_cursor", "random_order", "flash_on_word_change", "flash_count",
        "playback_controls_visible", "window_offset_x", "window_offset_y",
        "font_size", "meaning_font_size", "word_color", "phonetic_color",
        "meaning_color", "degree_color", "background_color", "auto_play_pronunciation",
        "follow_toggle_shortcut", "hide_all_shortcut", "hide_follow_shortcut",
        "follow_window_transparency", "floating_window_transparency",
    };
    /// <summary>
    /// New instances start at the latest version, which Validate insists on.
    /// </summary>
    public int SchemaVersion { get; init; } = 11;
    public string ShakeSensitivity { get; init; } =
        WELVORO.Windows.Configuration.ClientEnvironment.IsIndependent ? "off" : "high";
    /// <summary>
    /// Not serialized; while ClientEnvironment.IsIndependent is true the stored value is ignored
    /// and "off" is reported.
    /// </summary>
    [JsonIgnore]
    public string EffectiveShakeSensitivity =>
        WELVORO.Windows.Configuration.ClientEnvironment.IsIndependent ? "off" : ShakeSensitivity;
    public string DisplayMode { get; init; } = "two-line";
    public int IntervalSeconds { get; init; } = 3;
    public bool FollowCursor { get; init; } = true;
    public bool RandomOrder { get; init; } = false;
    public bool FlashOnWordChange { get; init; } = true;
    public bool AutoPlayPronunciation { get; init; } = true;
    public string? FollowToggleShortcut { get; init; }
    public string? HideAllShortcut { get; init; }
    public string? HideFollowShortcut { get; init; }
    public bool HideAllOnBottomLeftCorner { get; init; } = true;
    public bool FollowDegreeVisible { get; init; } =
        !WELVORO.Windows.Configuration.ClientEnvironment.IsIndependent;
    /// <summary>
    /// Not serialized; false whenever ClientEnvironment.IsIndependent is true, whatever the stored
    /// value.
    /// </summary>
    [JsonIgnore]
    public bool EffectiveFollowDegreeVisible =>
        !WELVORO.Windows.Configuration.ClientEnvironment.IsIndependent && FollowDegreeVisible;
    public int FollowWindowTransparency { get; init; } = 0;
    public int FloatingWindowTransparency { get; init; } = 0;
    public int FlashCount { get; init; } = 2;
    public bool PlaybackControlsVisible { get; init; } = true;
    public int WindowOffsetX { get; init; } = 50;
    public int WindowOffsetY { get; init; } = 40;
    public int FontSize { get; init; } = 22;
    public int MeaningFontSize { get; init; } = 19;
    public string WordColor { get; init; } = "#FFD769";
    public string PhoneticColor { get; init; } = "#8BB4F8";
    public string MeaningColor { get; init; } = "#E8ECF1";
    public string DegreeColor { get; init; } = "#72D6A7";
    public string BackgroundColor { get; init; } = "#1C2026";

    /// <summary>
    /// legacyBase supplies values for fields that the payload's version cannot contain; without it
    /// the fallbacks are "high", true and 0.
    /// </summary>
    public static ClientSettings Parse(
        JsonElement payload,
        ClientSettings? legacyBase = null)
    {
        if (payload.ValueKind != JsonValueKind.Object ||
            !payload.TryGetProperty("schema_version", out var versionElement) ||
            versionElement.ValueKind != JsonValueKind.Number ||
            !versionElement.TryGetInt32(out var schemaVersion) ||
            schemaVersion is < 1 or > 11)
        {
            throw new JsonException("设置版本无效。");
        }
        // Copied so the shared static set is never changed. For example, version 5 drops the two
        // transparency keys and all three shortcut keys, leaving 18 required keys; version 11
        // needs 25, or 26 with shake_sensitivity.
        var expected = new HashSet<string>(V8Keys, StringComparer.Ordinal);
        // From version 9 on shake_sensitivity is optional, so it is expected only when present.
        if (schemaVersion >= 9 &&
            payload.TryGetProperty("shake_sensitivity", out _))
        {
            expected.Add("shake_sensitivity");
        }
        if (schemaVersion >= 10) expected.Add("follow_degree_visible");
        if (schemaVersion >= 11) expected.Add("hide_all_on_bottom_left_corner");
        if (schemaVersion < 8)
        {
            expected.Remove("follow_window_transparency");
            expected.Remove("floating_window_transparency");
        }
        if (schemaVersion < 7) expected.Remove("hide_follow_shortcut");
        if (schemaVersion < 6)
        {
            expected.Remove("follow_toggle_shortcut");
            expected.Remove("hide_all_shortcut");
        }
        if (schemaVersion < 5) expected.Remove("auto_play_pronunciation");
        if (schemaVersion < 4) expected.Remove("meaning_font_size");
        if (schemaVersion < 3)
        {
            expected.Remove("flash_count");
            expected.Remove("playback_controls_visible");
        }
        if (schemaVersion < 2) expected.Remove("degree_color");
        var properties = payload.EnumerateObject().ToArray();
        // The length check catches a repeated key, which SetEquals alone ignores: a payload with
        // one name twice has one property more than the set has entries.
        if (properties.Length != expected.Count ||
            !expected.SetEquals(properties.Select(p => p.Name)))
        {
            throw new JsonException("设置字段缺失、重复或包含不支持的字段。");
        }
        // A mutable copy lets shake_sensitivity be removed before deserializing, so an unsupported
        // value falls back below instead of reaching the record as is. Keys an old version lacks
        // simply keep the record defaults, because Disallow rejects only extra members.
        var jsonObject = JsonNode.Parse(payload.GetRawText())!.AsObject();
        var rawShake = Wire.Get(payload, "shake_sensitivity");
        jsonObject.Remove("shake_sensitivity");
        var settings = JsonSerializer.Deserialize<ClientSettings>(jsonObject, Json)
            ?? throw new JsonException("设置为空。");
        // Upgrades to version 11. Shake sensitivity uses the raw string only from version 9 on and
        // only if it is one of the four known values; otherwise version 9 and later get "high" and
        // older payloads take legacyBase's value. For versions below 4, MeaningFontSize is derived
        // from FontSize: 22 gives 19, while 10 gives Math.Max(8, 7) = 8. Versions below 5 force
        // auto-play on, and shortcuts newer than the payload are cleared to null.
        settings = settings with
        {
            SchemaVersion = 11,
            ShakeSensitivity = schemaVersion >= 9 &&
                rawShake.ValueKind == JsonValueKind.String &&
                rawShake.GetString() is "low" or "medium" or "high" or "off"
                ? rawShake.GetString()!
                : schemaVersion >= 9 ? "high" : (legacyBase?.ShakeSensitivity ?? "high"),
            MeaningFontSize = schemaVersion >= 4
                ? settings.MeaningFontSize
                : Math.Max(8, settings.FontSize - 3),
            AutoPlayPronunciation = schemaVersion < 5 || settings.AutoPlayPronunciation,
            FollowToggleShortcut = schemaVersion < 6 ? null : settings.FollowToggleShortcut,
            HideAllShortcut = schemaVersion < 6 ? null : settings.HideAllShortcut,
            HideFollowShortcut = schemaVersion < 7 ? null : settings.HideFollowShortcut,
            HideAllOnBottomLeftCorner = schemaVersion < 11
                ? (legacyBase?.HideAllOnBottomLeftCorner ?? true)
                : settings.HideAllOnBottomLeftCorner,
            FollowDegreeVisible = schemaVersion < 10
                ? legacyBase?.FollowDegreeVisible ?? true
                : settings.FollowDegreeVisible,
            FollowWindowTransparency = schemaVersion >= 8
                ? settings.FollowWindowTransparency
                : legacyBase?.FollowWindowTransparency ?? 0,
            FloatingWindowTransparency = schemaVersion >= 8
                ? settings.FloatingWindowTransparency
                : legacyBase?.FloatingWindowTransparency ?? 0
        };
        // Runs on the upgraded record, so a legacy value copied in from legacyBase is
        // range-checked too.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Throws one JsonException for any failure. Colours must be "#" followed by exactly six hex
    /// digits, so "#1C2026" passes and "#FFF" fails. Null shortcuts are left out. Each remaining
    /// shortcut must parse, must not be a reserved canonical value and must differ ordinally from
    /// the others.
    /// </summary>
    public void Validate()
    {
        var shortcutValues = new[] { FollowToggleShortcut, HideAllShortcut, HideFollowShortcut }
            .Where(value => value is not null).Cast<string>().ToArray();
        if (SchemaVersion != 11 ||
            ShakeSensitivity is not ("high" or "medium" or "low" or "off") ||
            DisplayMode is not ("single" or "two-line" or "split") ||
            IntervalSeconds is < 1 or > 3600 ||
            FlashCount is < 1 or > 3 ||
            FollowWindowTransparency is < 0 or > 80 ||
            FloatingWindowTransparency is < 0 or > 80 ||
            WindowOffsetX is < -400 or > 400 ||
            WindowOffsetY is < -400 or > 400 ||
            FontSize is < 8 or > 42 ||
            MeaningFontSize is < 8 or > 42 ||
            new[] { WordColor, PhoneticColor, MeaningColor, DegreeColor, BackgroundColor }
                .Any(c => c is null || !System.Text.RegularExpressions.Regex.IsMatch(c, @"\A#[0-9A-Fa-f]{6}\z")) ||
            shortcutValues.Any(value => !KeyboardShortcutSpec.TryParse(value, out _) ||
                KeyboardShortcutSpec.ReservedCanonicalValues.Contains(value)) ||
            shortcutValues.Distinct(StringComparer.Ordinal).Count() != shortcutValues.Length)
        {
            throw new JsonException("设置格式或范围无效。");
        }
    }
}
