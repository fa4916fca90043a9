/*
 * Plays a word's pronunciation by loading audio bytes, either from an embedded manifest resource
 * or through IPronunciationAudioLoader for an absolute URI. The bytes go into a uniquely named
 * temp file that a MediaPlayer then opens. Player, pending token and temp path are changed through
 * a private STA thread's Dispatcher, reached via Post once that dispatcher is ready. Speak, Stop
 * and Dispose each bump _generation, and every later stage rechecks it, so a newer call silently
 * drops older loads, writes and player events. Temp files are deleted on close, on an abandoned
 * load, and at startup by name prefix.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Native;

/// <summary>Plays hosted or embedded pronunciation audio on a dedicated STA dispatcher thread.</summary>
internal sealed class PronunciationSpeechService : ISystemSpeechService, IDisposable
{
    /// <summary>
    /// Every temp file gets this prefix, so startup cleanup can find files left by earlier runs.
    /// </summary>
    private const string TransientPrefix = "rfwin-pronunciation-";
    private readonly IPronunciationAudioLoader _loader;
    /// <summary>
    /// Completed by the audio thread with its dispatcher. Running continuations asynchronously
    /// keeps awaiters from running inline on that thread before Dispatcher.Run starts.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Dispatcher? _dispatcher;
    private CancellationTokenSource? _pending;
    private MediaPlayer? _player;
    private string? _transientPath;
    /// <summary>
    /// Incremented by each Speak, Stop and Dispose. Queued work captures it and proceeds only while
    /// it is still the latest value.
    /// </summary>
    private long _generation;
    private volatile bool _disposed;

    public PronunciationSpeechService() : this(new PronunciationAudioLoader(null)) { }
    internal PronunciationSpeechService(IPronunciationAudioLoader loader)
    {
        _loader = loader;
        var thread = new Thread(() =>
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            // Runs on the audio thread before readiness is signalled, so it finishes before any
            // new temp file can be written.
            CleanupTransientFiles();
            _ready.SetResult(_dispatcher);
            Dispatcher.Run();
        })
        {
            IsBackground = true,
            Name = "PrileTor pronunciation audio",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public bool Speak(WordDisplay display)
    {
        if (_disposed) return false;
        // The generation is taken on the calling thread, so a later Speak or Stop supersedes this
        // one even before the posted action runs.
        var generation = Interlocked.Increment(ref _generation);
        var resource = PronunciationAudioPolicy.ParseEmbeddedResource(display.PronunciationAudioResource);
        var source = display.PronunciationAudioUri is { IsAbsoluteUri: true } uri
            ? PronunciationAudioPolicy.Parse(uri.AbsoluteUri)
            : null;
        // The return value is decided synchronously: true only for a non-blank word with a parsed
        // resource or absolute URI.
        var playable = !string.IsNullOrWhiteSpace(display.Word) && (resource is not null || source is not null);
        _ = Post(() =>
        {
            if (_disposed || Interlocked.Read(ref _generation) != generation) return;
            // Earlier playback stops even when the new request cannot play.
            StopCore();
            if (!playable) return;
            var pending = new CancellationTokenSource();
            _pending = pending;
            _ = LoadAndPlay(generation, pending, source, resource);
        });
        return playable;
    }

    public void Stop()
    {
        var generation = Interlocked.Increment(ref _generation);
        _ = Post(() =>
        {
            // Stops only if no later Speak or Stop arrived meanwhile.
            if (Interlocked.Read(ref _generation) == generation) StopCore();
        });
    }

    private async Task Post(Action action)
    {
        var dispatcher = await _ready.Task.ConfigureAwait(false);
        // Exceptions from a shutting-down dispatcher are ignored only during disposal or shutdown;
        // otherwise they surface in the returned task.
        try { if (!dispatcher.HasShutdownStarted) await dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task.ConfigureAwait(false); }
        catch (OperationCanceledException) when (_disposed || dispatcher.HasShutdownStarted) { }
        catch (InvalidOperationException) when (_disposed || dispatcher.HasShutdownStarted) { }
    }

    private void StopCore()
    {
        var pending = _pending;
        _pending = null;
        pending?.Cancel();
        ClosePlayerCore();
    }

    /// <summary>
    /// The embedded resource wins over the URI when both are present. Currency is rechecked after
    /// the load and after the write, so superseded requests stop early.
    /// </summary>
    private async Task LoadAndPlay(long generation, CancellationTokenSource pending, Uri? source, string? resource)
    {
        string? candidate = null;
        try
        {
            var payload = resource is not null
                ? await LoadEmbeddedResource(resource, pending.Token).ConfigureAwait(false)
                : await _loader.Load(source!, pending.Token).ConfigureAwait(false);
            EnsureCurrent(generation, pending.Token);
            candidate = Path.Combine(AppPaths.TempDirectory, TransientPrefix + Guid.NewGuid().ToString("N") + Extension(payload.MediaType));
            await WriteTransient(candidate, payload.Data, pending.Token).ConfigureAwait(false);
            EnsureCurrent(generation, pending.Token);
            if (_dispatcher!.HasShutdownStarted) return;
            await _dispatcher.InvokeAsync(() =>
            {
                if (!IsCurrent(generation, pending.Token)) return;
                if (ReferenceEquals(_pending, pending)) _pending = null;
                // Passing the path to the player and nulling candidate keeps the finally block
                // from deleting a file the player now uses.
                _transientPath = candidate;
                candidate = null;
                StartPlayerCore(generation);
            }, DispatcherPriority.Background).Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested)
        {
            return;
        }
        catch (Exception error) when (Recoverable(error))
        {
            return;
        }
        finally
        {
            // Deletes the file only when it was never handed to the player.
            DeleteTransient(candidate);
            if (!_dispatcher!.HasShutdownStarted)
            {
                try
                {
                    await _dispatcher.InvokeAsync(() =>
                    {
                        // Clears the shared slot only if no newer request has replaced it.
                        if (ReferenceEquals(_pending, pending)) _pending = null;
                    }, DispatcherPriority.Background).Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException) { }
            }
            pending.Dispose();
        }
    }

    /// <summary>
    /// Copies in 64 KiB chunks and rejects the data as soon as the total would exceed MaximumBytes.
    /// Empty data is rejected, and the media type is always audio/mpeg.
    /// </summary>
    private static async Task<PronunciationAudioPayload> LoadEmbeddedResource(string resource, CancellationToken cancellationToken)
    {
        await using var source = typeof(PronunciationSpeechService).Assembly.GetManifestResourceStream(resource)
                                 ?? throw new InvalidDataException("体验发音资源缺失。");
        await using var destination = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            if (destination.Length + read > PronunciationAudioPolicy.MaximumBytes) throw new InvalidDataException("体验发音资源过大。");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        if (destination.Length == 0) throw new InvalidDataException("体验发音资源为空。");
        return new PronunciationAudioPayload(destination.ToArray(), "audio/mpeg");
    }

    private void StartPlayerCore(long generation)
    {
        var path = _transientPath;
        if (path is null) return;
        // Play is deferred to MediaOpened. Each handler first checks that this player and
        // generation are still current, so events from a replaced player do nothing.
        var player = new MediaPlayer();
        _player = player;
        player.MediaOpened += (_, _) =>
        {
            if (!IsCurrentPlayer(generation, player)) return;
            try { player.Play(); }
            catch (Exception error) when (Recoverable(error)) { ClosePlayerCore(); }
        };
        player.MediaEnded += (_, _) => { if (IsCurrentPlayer(generation, player)) ClosePlayerCore(); };
        player.MediaFailed += (_, _) => { if (IsCurrentPlayer(generation, player)) ClosePlayerCore(); };
        try { player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute)); }
        catch (Exception error) when (Recoverable(error)) { ClosePlayerCore(); }
    }

    private bool IsCurrent(long generation, CancellationToken cancellationToken) =>
        !_disposed && !cancellationToken.IsCancellationRequested && Interlocked.Read(ref _generation) == generation;

    private bool IsCurrentPlayer(long generation, MediaPlayer player) =>
        !_disposed && ReferenceEquals(_player, player) && Interlocked.Read(ref _generation) == generation;

    private void EnsureCurrent(long generation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || Interlocked.Read(ref _generation) != generation) throw new OperationCanceledException(cancellationToken);
    }

    /// <summary>
    /// Clears the fields before closing, so a stale event that re-enters finds nothing to close.
    /// The file is deleted on the thread pool, off the audio thread.
    /// </summary>
    private void ClosePlayerCore()
    {
        var player = _player;
        _player = null;
        var path = _transientPath;
        _transientPath = null;
        try { player?.Close(); }
        catch (InvalidOperationException) { }
        if (path is not null) _ = Task.Run(() => DeleteTransient(path));
    }

    private static async Task WriteTransient(string path, byte[] data, CancellationToken cancellationToken)
    {
        if (data.Length is <= 0 or > PronunciationAudioPolicy.MaximumBytes) throw new InvalidDataException("发音内容大小无效。");
        // CreateNew makes the write fail rather than overwrite an existing file.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown media types get ".audio".
    /// </summary>
    private static string Extension(string mediaType) => mediaType.ToLowerInvariant() switch
    {
        "audio/mpeg" or "audio/mp3" => ".mp3",
        "audio/mp4" or "audio/aac" or "audio/x-m4a" => ".m4a",
        "audio/wave" or "audio/wav" or "audio/x-wav" => ".wav",
        "audio/ogg" => ".ogg",
        _ => ".audio",
    };

    /// <summary>
    /// Only these exception types end a load or play quietly; any other exception propagates.
    /// </summary>
    private static bool Recoverable(Exception error) => error is HttpRequestException or IOException or UnauthorizedAccessException
        or TimeoutException or OperationCanceledException or InvalidOperationException or ArgumentException
        or FormatException or NotSupportedException or COMException;

    private static void CleanupTransientFiles()
    {
        try
        {
            if (!Directory.Exists(AppPaths.TempDirectory)) return;
            foreach (var path in Directory.EnumerateFiles(AppPaths.TempDirectory, TransientPrefix + "*", SearchOption.TopDirectoryOnly))
                DeleteTransient(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static void DeleteTransient(string? path)
    {
        if (path is null) return;
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Sets the flag and bumps the generation first, so in-flight loads and queued Speak work stop
    /// at their next check. Then it stops playback, disposes the loader and shuts the dispatcher
    /// down on the audio thread.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Interlocked.Increment(ref _generation);
        _ = Post(() =>
        {
            StopCore();
            _loader.Dispose();
            _dispatcher!.BeginInvokeShutdown(DispatcherPriority.Background);
        });
    }
}
