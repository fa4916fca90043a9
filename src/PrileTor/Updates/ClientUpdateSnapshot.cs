using System.Text.Json.Serialization;

namespace WELVORO.Windows.Updates;

/// <summary>
/// The update state the settings page reads through the bridge; the names are camelCase like the
/// rest of the bridge's envelope. State is idle, checking, latest, available, downloading, ready or
/// error.
/// </summary>
internal sealed record ClientUpdateSnapshot(
    [property: JsonPropertyName("currentVersion")] string CurrentVersion,
    [property: JsonPropertyName("targetVersion")] string TargetVersion,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("downloadedBytes")] long DownloadedBytes,
    [property: JsonPropertyName("totalBytes")] long TotalBytes,
    [property: JsonPropertyName("ignored")] bool Ignored);
