/*
 * Declares a disposable loader that asynchronously produces a pronunciation audio payload from a
 * URI and accepts a cancellation token.
 */
using WELVORO.Windows.Configuration;
using System.Buffers;
using System.Net.Http;
using System.Threading.Channels;

namespace WELVORO.Windows.Services;

internal interface IPronunciationAudioLoader : IDisposable
{
    Task<PronunciationAudioPayload> Load(
        Uri source, CancellationToken cancellationToken);
}
