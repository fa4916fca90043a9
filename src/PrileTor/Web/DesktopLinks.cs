/*
 * Classifies desktop-client URLs: "priletor" scheme links for sync-position requests, start and
 * auth callbacks, and web pages allowed for navigation. Parsers return the extracted id or code,
 * or null when the link does not match exactly. Request ids must be canonical lowercase hyphenated
 * GUIDs.
 */
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Web;

/// <summary>Pure desktop link vocabulary; native effects stay outside this class.</summary>
internal static class DesktopLinks
{
    public static string? SyncPositionRequestId(string? raw)
    {
        if (raw == null || raw.Length > 128 || !raw.StartsWith("priletor://welvoro/sync-position?", StringComparison.Ordinal)) return null;
        var fields = raw["priletor://welvoro/sync-position?".Length..].Split('&');
        // Fields may come in any order. Two fields must include "v=1", and three must also include
        // "activate=1"; the request id is then found by its prefix.
        if (fields.Length is not (2 or 3) || !fields.Contains("v=1") || fields.Length == 3 && !fields.Contains("activate=1")) return null;
        var value = fields.FirstOrDefault(field => field.StartsWith("request_id=", StringComparison.Ordinal));
        if (value == null) return null;
        var encoded = value[11..];
        // Parsing and then reformatting rejects every spelling except the lowercase hyphenated
        // form, so uppercase hex fails.
        return Guid.TryParseExact(encoded, "D", out var id) && id.ToString("D") == encoded ? encoded : null;
    }

    /// <summary>
    /// True only for a valid sync-position link that also carries an "activate=1" field.
    /// </summary>
    public static bool ActivatesClient(string raw) => SyncPositionRequestId(raw) != null && raw.Split('?')[1].Split('&').Contains("activate=1");

    /// <summary>Navigation allowlist.</summary>
    public static bool IsBusinessPage(string raw)
    {
        // The origin must match the product base URI, and any fragment is refused.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || !ClientEnvironment.IsProductOrigin(uri, PrileTorApiClient.Product) || !IsBusinessQuery(uri) || uri.Fragment.Length != 0) return false;
        return IsBusinessPath(uri.AbsolutePath);
    }

    private static bool IsBusinessQuery(Uri uri)
    {
        if (uri.Query.Length == 0) return true;
        if (uri.AbsolutePath == new Uri(PrileTorApiClient.Product, "connect").AbsolutePath)
        {
            if (uri.Query == "?connect=desktop") return true;
            // 37 is the length of "?connect=desktop&position_request_id=".
            if (uri.Query.StartsWith("?connect=desktop&position_request_id=", StringComparison.Ordinal) && PositionId(uri.Query[37..]) != null) return true;
        }
        // 21 is the length of "?position_request_id=", which only the client catalog page may
        // carry.
        return uri.AbsolutePath == new Uri(PrileTorApiClient.Product, "client/catalog").AbsolutePath
            && uri.Query.StartsWith("?position_request_id=", StringComparison.Ordinal)
            && Guid.TryParseExact(uri.Query[21..], "D", out var positionId)
            && positionId.ToString("D") == uri.Query[21..];
    }

    private static bool IsBusinessPath(string path)
    {
        if (path == "/") return true;
        var prefix = PrileTorApiClient.Product.AbsolutePath.TrimEnd('/');
        if (path == prefix || path == prefix + "/") return true;
        if (!path.StartsWith(prefix + "/", StringComparison.Ordinal)) return false;
        var suffix = path[(prefix.Length + 1)..];
        // Besides the named pages, a single 20-character ASCII alphanumeric segment is accepted.
        return suffix is "catalog" or "current" or "connect" or "login" or "shelf" or "member" or "client/login" or "client/catalog"
            || suffix.Length == 20 && suffix.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// Needs a case-insensitive match with the fixed start link and the parsed path "/start".
    /// </summary>
    public static bool IsStart(string raw) => string.Equals(raw, "priletor://welvoro/start", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.AbsolutePath == "/start";

    private static string? PositionId(string value) => Guid.TryParseExact(value, "D", out var id) && id.ToString("D") == value ? value : null;

    public static string? AuthPositionRequestId(string raw) => AuthCode(raw) != null && raw.Contains("&position_request_id=", StringComparison.Ordinal) ? PositionId(raw.Split("&position_request_id=")[1]) : null;

    public static string? AuthCode(string raw)
    {
        // Requires the priletor scheme and auth-callback host, with no user info, port, path or
        // fragment, and a query that starts with the code.
        if (raw.Length > 16 * 1024 || !Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "priletor" || uri.Host != "auth-callback" || uri.UserInfo.Length != 0 || uri.Port != -1 || uri.AbsolutePath is not ("" or "/") || uri.Fragment.Length != 0 || !uri.Query.StartsWith("?code=", StringComparison.Ordinal)) return null;
        var fields = uri.Query[6..].Split('&');
        // At most one extra field is allowed, and it must be a valid position_request_id.
        if (fields.Length > 2 || fields.Length == 2 && (!fields[1].StartsWith("position_request_id=", StringComparison.Ordinal) || PositionId(fields[1][20..]) == null)) return null;
        try
        {
            var value = Uri.UnescapeDataString(fields[0]);
            // The decoded code must be non-blank, at most 4096 characters, and free of control
            // characters.
            return string.IsNullOrWhiteSpace(value) || value.Length > 4096 || value.Any(char.IsControl) ? null : value;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }
}
