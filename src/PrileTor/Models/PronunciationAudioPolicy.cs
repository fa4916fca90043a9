using System.Net.Http;
using System.Net.Http.Headers;

namespace WELVORO.Windows.Models;

internal static class PronunciationAudioPolicy
{
    private const string EmbeddedResourcePrefix = "WELVORO.Windows.Resources.ClientDemoAudio.";

    // TAMPERING BOUNDARY: source strings come from the public API. Only one
    // absolute HTTPS object URL may cross the WebView-to-native boundary.
    public static Uri? Parse(string? raw)
    {
        // Rejects non-HTTPS, hostless, credential-bearing or fragment URLs; surrounding whitespace
        // is trimmed first.
        if (string.IsNullOrWhiteSpace(raw)
            || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Host) || uri.UserInfo.Length != 0
            || uri.Fragment.Length != 0)
            return null;
        return uri;
    }

    public static string? ParseEmbeddedResource(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var resourceName = raw.Trim();
        // Ordinal, case-sensitive match; ".MP3" is rejected.
        if (!resourceName.StartsWith(EmbeddedResourcePrefix, StringComparison.Ordinal)
            || !resourceName.EndsWith(".mp3", StringComparison.Ordinal)
            || resourceName.Length < EmbeddedResourcePrefix.Length + 4)
            return null;

        // TAMPERING BOUNDARY: resource names are public configuration strings.
        // Only this exact, bounded developer-owned bank is readable.
        var key = resourceName[EmbeddedResourcePrefix.Length..^4];
        // Key is 1 to 64 lowercase ASCII letters, so dots or path segments cannot select another
        // resource.
        if (key.Length is <= 0 or > 64 || !key.All(character => character is >= 'a' and <= 'z'))
            return null;
        return resourceName;
    }

    public static bool Accepts(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        var kind = response.Content.Headers.ContentType?.MediaType;
        // BUSINESS RULE: public playback accepts only bounded audio payloads.
        return status is >= 200 and <= 299 && Parse(response.RequestMessage?.RequestUri?.AbsoluteUri) is not null
            && response.Content.Headers.ContentLength is null or <= MaximumBytes
            && (kind?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ?? false);
    }

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);
    public const int MaximumBytes = 2_097_152;
}
