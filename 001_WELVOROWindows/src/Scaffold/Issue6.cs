// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.Updates
{
    internal sealed record UpdateOffer(string Version, Uri Url, long Bytes, string Sha256) { public void Validate() => throw new NotImplementedException(); }
    internal sealed record ClientUpdateSnapshot(string CurrentVersion, string TargetVersion, string State, string Message, long DownloadedBytes, long TotalBytes, bool Ignored);
    internal sealed record UpdateDownloadProgress(long DownloadedBytes);
    internal sealed class ClientUpdateStateStore(string path) : IClientUpdateStateStore
    {
        public IReadOnlyCollection<string> LoadIgnoredVersions() => throw new NotImplementedException();
        public void SaveIgnoredVersions(IReadOnlyCollection<string> versions) => throw new NotImplementedException();
    }
    internal sealed class ClientUpdateInstaller(Func<CancellationToken, Task> prepareExit, Action cancelExit, Action exit)
    {
        public Task Install(UpdateOffer offer, Action<UpdateDownloadProgress> progress, CancellationToken cancellation) => throw new NotImplementedException();
    }
}
