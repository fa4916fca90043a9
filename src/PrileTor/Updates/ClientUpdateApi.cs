/*
 * Turns the update-check JSON into an UpdateOffer, or null when update_available is false. A flag
 * that is not a boolean throws. When the flag is true, the download URL is validated together with
 * the target version, and the built offer validates itself before it is returned.
 */
using System;
using System.Text.Json;

namespace WELVORO.Windows.Updates;

internal static class ClientUpdateApi
{
    internal static UpdateOffer? Parse(JsonElement data)
    {
        Models.Wire.UniqueFields(data);
        JsonElement value = Models.Wire.Get(data, "update_available");
        if (value.ValueKind == JsonValueKind.False)
        {
            Models.Wire.Keys(data, new[] { "update_available" });
            return null;
        }
        if (value.ValueKind != JsonValueKind.True) throw Models.Wire.Invalid();
        Models.Wire.Keys(data, new[] { "update_available", "target_version", "download_url", "size_bytes", "sha256" });
        string version = Models.Wire.Text(data, "target_version");
        Uri address = UpdateInstallRequest.ValidateDownloadUri(Models.Wire.Text(data, "download_url"), version);
        var offer = new UpdateOffer(version, address, Models.Wire.Number(data, "size_bytes"), Models.Wire.Text(data, "sha256"));
        offer.Validate();
        return offer;
    }
}
