/*
 * Carries an update install request: the package version, URL, size and SHA-256, the target
 * directory, the parent process identity and a pipe name. Validate throws InvalidDataException
 * when any field is malformed, then checks the URL with ValidateDownloadUri against the same
 * version. IsVersion and IsHash are shared by both checks.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVORO.Windows.Updates;

public sealed record UpdateInstallRequest(
    string Version,
    string Url,
    long Bytes,
    string Sha256,
    string InstallDirectory,
    int ParentProcessId,
    long ParentStartTimeUtcTicks,
    string PipeName)
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes.
    /// </summary>
    public const long MaximumPackageBytes = 512L * 1024 * 1024;

    public void Validate()
    {
        // The install directory must be fully qualified and not a drive root. "C:\" equals its own
        // root and is rejected, while "C:\App" passes. The pipe name needs its fixed prefix
        // followed by exactly 32 lowercase hex digits.
        if (!IsVersion(Version) || Bytes is <= 0 or > MaximumPackageBytes || !IsHash(Sha256) ||
            ParentProcessId <= 0 || ParentStartTimeUtcTicks <= 0 ||
            !Regex.IsMatch(PipeName ?? "", @"\ARFWin\.Update\.[a-f0-9]{32}\z") ||
            string.IsNullOrWhiteSpace(InstallDirectory) ||
            !Path.IsPathFullyQualified(InstallDirectory) ||
            Path.GetPathRoot(InstallDirectory) == Path.GetFullPath(InstallDirectory))
            throw new InvalidDataException("更新请求无效。");
        ValidateDownloadUri(Url, Version);
    }

    public static Uri ValidateDownloadUri(string value, string? version = null)
    {
        // The name is percent-encoded and then regex-escaped, so it matches the literal encoded
        // file name.
        var escapedProduct = Regex.Escape(Uri.EscapeDataString("如影随形背单词"));
        // Only one fixed HTTPS host is accepted, with an optional :443. The file is either a plain
        // .zip name or the product name whose version must equal the path's version through the
        // backreference. The query must be exactly sign and t, in either order.
        var match = Regex.Match(value ?? "",
            @"\Ahttps://download\.vendor\.example(?::443)?/desktop/releases/windows/x64/(?<version>6\.[0-9]{8}\.[1-9][0-9]{0,8})/(?<file>[A-Za-z0-9][A-Za-z0-9._-]*\.zip|" +
            escapedProduct + @"-v\k<version>-win\.zip)\?(?:sign=[a-fA-F0-9]{32}&t=[1-9][0-9]{0,18}|t=[1-9][0-9]{0,18}&sign=[a-fA-F0-9]{32})\z");
        // The parsed Uri double-checks the regex and also rejects "..", user info, fragments and
        // non-443 ports.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !match.Success || !IsVersion(match.Groups["version"].Value) ||
            match.Groups["file"].Value.Contains("..", StringComparison.Ordinal) ||
            uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            (version is not null && match.Groups["version"].Value != version))
            throw new InvalidDataException("更新包地址不符合已登记 HTTPS 下载范围。");
        return uri;
    }
    /// <summary>
    /// The form is "6.", eight digits, "." and a number without a leading zero. The eight digits in
    /// value[2..10] must also parse as a real yyyyMMdd date, so month 13 fails.
    /// </summary>
    public static bool IsVersion(string? value) => value != null &&
        Regex.IsMatch(value, @"\A6\.[0-9]{8}\.[1-9][0-9]{0,8}\z") &&
        DateTime.TryParseExact(value[2..10], "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);
    /// <summary>
    /// This requires 64 hex characters in either case, the length of a SHA-256 hex digest.
    /// </summary>
    public static bool IsHash(string? value) => value != null &&
        Regex.IsMatch(value, @"\A[a-fA-F0-9]{64}\z");
}
