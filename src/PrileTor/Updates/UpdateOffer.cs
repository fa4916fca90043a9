using System.IO;

namespace WELVORO.Windows.Updates;

/// <summary>An update the server offers: the target version and its package's address, size and SHA-256.</summary>
internal sealed record UpdateOffer(string Version, Uri Url, long Bytes, string Sha256)
{
    /// <summary>
    /// The same checks as UpdateInstallRequest.Validate, so an offer that passes here also passes
    /// in the helper's request.
    /// </summary>
    public void Validate()
    {
        if (!UpdateInstallRequest.IsVersion(Version) || Bytes is <= 0 or > UpdateInstallRequest.MaximumPackageBytes || !UpdateInstallRequest.IsHash(Sha256))
            throw new InvalidDataException("更新信息无效。");
        // AbsoluteUri keeps the percent-escaped form that ValidateDownloadUri matches and that the
        // request carries to the helper.
        UpdateInstallRequest.ValidateDownloadUri(Url.AbsoluteUri, Version);
    }
}
