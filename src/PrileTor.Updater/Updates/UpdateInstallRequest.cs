/*
 * Holds the update request handed to the helper. Validate checks each field's shape and range,
 * then has ValidateDownloadUri confirm the URL and that its version segment equals the requested
 * version.
 */
namespace WELVORO.Windows.Updates;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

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
    /// 512 MiB, that is 536,870,912 bytes.
    /// </summary>
    public const long MaximumPackageBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Web defaults: camelCase names matched case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    public void Validate()
    {
        // A drive root such as C:\ equals its own path root and is refused as an install
        // directory.
        if (!IsVersion(Version) ||
            Bytes is <= 0 or > MaximumPackageBytes ||
            !IsHash(Sha256) ||
            ParentProcessId <= 0 ||
            ParentStartTimeUtcTicks <= 0 ||
            !Regex.IsMatch(PipeName ?? "", @"\ARFWin\.Update\.[a-f0-9]{32}\z")
            || string.IsNullOrWhiteSpace(InstallDirectory)
            || !Path.IsPathFullyQualified(InstallDirectory)
            || Path.GetPathRoot(InstallDirectory) == Path.GetFullPath(InstallDirectory))
            throw new InvalidDataException("更新请求无效。");
        ValidateDownloadUri(Url, Version);
    }

    public static Uri ValidateDownloadUri(string value, string? version = null)
    {
        var escaped = Regex.Escape(Uri.EscapeDataString("如影随形背单词"));
        // The whole string must match: the fixed host, an optional :443, a version folder, a .zip
        // name or the escaped fixed name with -v<version>-win.zip, and a query of exactly sign and
        // t in either order.
        var match = Regex.Match(value ?? "",
            @"\Ahttps://download\.vendor\.example(?::443)?/desktop/releases/windows/x64/(?<version>6\.[0-9]{8}\.[1-9][0-9]{0,8})/(?<file>[A-Za-z0-9][A-Za-z0-9._-]*\.zip|" + escaped + @"-v\k<version>-win\.zip)\?(?:sign=[a-fA-F0-9]{32}&t=[1-9][0-9]{0,18}|t=[1-9][0-9]{0,18}&sign=[a-fA-F0-9]{32})\z");
        // A name like "a..zip" fits the character class, so ".." is rejected separately.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !match.Success ||
            !IsVersion(match.Groups["version"].Value) ||
            match.Groups["file"].Value.Contains("..", StringComparison.Ordinal) ||
            uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 ||
            (version is not null && match.Groups["version"].Value != version))
            throw new InvalidDataException("更新包地址不符合已登记 HTTPS 下载范围。");
        return uri;
    }
    /// <summary>
    /// A 6, eight digits that must parse as a yyyyMMdd calendar day, and a number from 1 with no
    /// leading zero; a middle segment whose month part is 13 fails.
    /// </summary>
    public static bool IsVersion([NotNullWhen(true)] string? value) =>
        value is not null && Regex.IsMatch(value, @"\A6\.[0-9]{8}\.[1-9][0-9]{0,8}\z") &&
        DateTime.TryParseExact(value[2..10], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _);
    public static bool IsHash([NotNullWhen(true)] string? value) =>
        value is not null && Regex.IsMatch(value, @"\A[a-fA-F0-9]{64}\z");
}
