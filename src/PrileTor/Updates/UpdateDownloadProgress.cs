namespace WELVORO.Windows.Updates;

/// <summary>Bytes of the package the helper has downloaded so far.</summary>
internal sealed record UpdateDownloadProgress(long DownloadedBytes);
