using System.IO;

namespace WELVORO.Windows.Services;

/// <summary>
/// Writes snapshots one at a time, in the order they were asked for. Background writes keep only
/// the newest pending snapshot; an explicit save queues behind them, so an older snapshot never
/// lands after a newer one.
/// </summary>
internal abstract class BackgroundWriter<T>(Action<T> save, Action<Exception> failed) : IDisposable, IAsyncDisposable where T : class
{
    private readonly object _sync = new();
    // Completes when every write asked for so far has finished; it never faults, so a later write
    // always runs after it.
    private Task _tail = Task.CompletedTask;
    // The background write at the end of the line that has not started yet. A newer Enqueue only
    // replaces its snapshot; once an explicit save is queued behind it, a new one is started.
    private Pending? _open;
    private bool _disposed;

    /// <summary>Writes on the calling thread after the writes already asked for, and throws.</summary>
    public void Save(T snapshot)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task before;
        lock (_sync)
        {
            before = _tail;
            _tail = done.Task;
            _open = null;
        }
        try
        {
            before.Wait();
            save(snapshot);
        }
        finally { done.SetResult(); }
    }

    /// <summary>Writes off the calling thread after the writes already asked for; a failure reaches the awaiter.</summary>
    public Task SaveAsync(T snapshot)
    {
        lock (_sync)
        {
            var write = After(_tail, () => save(snapshot));
            _tail = Settled(write);
            _open = null;
            return write;
        }
    }

    public void Enqueue(T snapshot)
    {
        lock (_sync)
        {
            if (_disposed) return;
            if (_open is not null)
            {
                _open.Snapshot = snapshot;
                return;
            }
            var pending = _open = new Pending(snapshot);
            _tail = Settled(After(_tail, () => Write(pending)));
        }
    }

    /// <summary>Completes once nothing is queued or being written, including writes asked for while waiting.</summary>
    public async Task WhenIdle()
    {
        Task tail;
        do
        {
            lock (_sync) tail = _tail;
            await tail.ConfigureAwait(false);
        } while (tail != Tail());
    }

    /// <summary>Takes no more background writes and waits for the pending one.</summary>
    public void Dispose() => Stop().Wait();

    public async ValueTask DisposeAsync() => await Stop().ConfigureAwait(false);

    private Task Stop()
    {
        lock (_sync)
        {
            _disposed = true;
            return _tail;
        }
    }

    private Task Tail()
    {
        lock (_sync) return _tail;
    }

    private void Write(Pending pending)
    {
        T snapshot;
        lock (_sync)
        {
            // From here on a newer Enqueue starts its own write instead of changing this one.
            if (_open == pending) _open = null;
            snapshot = pending.Snapshot;
        }
        try { save(snapshot); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { failed(error); }
    }

    private static Task After(Task before, Action write) =>
        before.ContinueWith(_ => write(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

    private static Task Settled(Task write) =>
        write.ContinueWith(static _ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

    private sealed class Pending(T snapshot)
    {
        public T Snapshot = snapshot;
    }
}
