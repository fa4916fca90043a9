// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.Services
{
    internal sealed record PronunciationAudioPayload(byte[] Data, string MediaType);
    internal sealed class PronunciationAudioLoader(System.Net.Http.HttpMessageHandler? handler) : IPronunciationAudioLoader
    {
        public Task<PronunciationAudioPayload> Load(Uri uri, CancellationToken cancellationToken) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
