using System.IO;
using System.Net.Http;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.Runtime;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Tests;

public sealed class BackgroundWriterTests
{
    /// <summary>
    /// Five snapshots that differ from each other, so the written list shows which ones reached the
    /// disk and in what order.
    /// </summary>
    private static readonly LocalState A = new() { Paused = true }, B = new() { ExpandedWidth = 400 },
        C = new() { ExpandedWidth = 500 }, D = new() { ExpandedHeight = 300 }, E = new() { FontFamily = "微软雅黑" };

    // A writer that blocks its caller would hang these tests; the timeout turns that into a failure.
    [Fact(Timeout = 10_000)]
    public async Task MovingBetweenWordsNeverWaitsOnDiskAndTheExitWaitsForTheNewestCursor()
    {
        var disk = new Disk<DesktopSession>();
        using var feed = new LearningFeed(new PrileTorApiClient(new Offline()), saveCursor: disk.Save, save: _ => { }, load: () => new DesktopSession());

        // Each move returns while the first cursor write is still held on the disk.
        await feed.Move(false, false, false);
        // Waiting here makes the later moves land while the first write is blocked. Without it
        // they could run before that write starts.
        await disk.FirstStarted.Task;
        await feed.Move(false, false, false);
        await feed.Move(false, false, false);
        // The exit has to wait for the newest cursor, which is still queued behind the held write.
        var exit = feed.PrepareUpdateExit(CancellationToken.None);
        Assert.False(exit.IsCompleted);

        disk.Gate.SetResult();
        await exit;
        // The second cursor was replaced by the third before its write began.
        Assert.Equal([1L, 3L], disk.Written.Select(session => session.ProgressSequence));
        // A peak of 1 shows that no two writes ever ran at the same time.
        Assert.Equal(1, disk.MostAtOnce);
    }

    [Fact(Timeout = 10_000)]
    public async Task QueuedPreferencesKeepOnlyTheNewestAndWhenIdleWaitsForTheDrain()
    {
        var disk = new Disk<LocalState>();
        // The report callback rethrows, so no background failure is expected in these tests.
        var writer = new BackgroundPreferenceWriter(disk.Save, error => throw error);

        writer.Enqueue(A);
        await disk.FirstStarted.Task;
        writer.Enqueue(B);
        // C replaces B while A is still held, so B never reaches the disk.
        writer.Enqueue(C);
        var idle = writer.WhenIdle();
        Assert.False(idle.IsCompleted);

        disk.Gate.SetResult();
        await idle;
        Assert.Equal([A, C], disk.Written);
        Assert.Equal(1, disk.MostAtOnce);
    }

    [Fact(Timeout = 10_000)]
    public async Task AnExplicitSaveIsNotOvertakenByAnOlderQueuedSnapshot()
    {
        var disk = new Disk<LocalState>();
        var writer = new BackgroundPreferenceWriter(disk.Save, error => throw error);

        writer.Enqueue(A);
        await disk.FirstStarted.Task;
        writer.Enqueue(B);
        // An explicit save keeps the queued B ahead of it rather than letting C replace it.
        var saved = writer.SaveAsync(C);
        // Asked after the save, so D lands after it instead of replacing B ahead of it.
        writer.Enqueue(D);
        // The signal comes just before Save(E), so E is requested after D. Save blocks its thread
        // until the write finishes, which is why it runs on Task.Run.
        var calling = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var savedNow = Task.Run(() => { calling.SetResult(); writer.Save(E); });
        await calling.Task;
        // Only A has started while the gate is closed, so the awaited save cannot have finished.
        Assert.False(saved.IsCompleted);

        disk.Gate.SetResult();
        await Task.WhenAll(saved, savedNow);
        Assert.Equal([A, B, C, D, E], disk.Written);
        Assert.Equal(1, disk.MostAtOnce);
    }

    [Fact(Timeout = 10_000)]
    public async Task AFailedBackgroundWriteIsReportedWhileExplicitSavesThrow()
    {
        var reports = new List<Exception>();
        var reported = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Every write fails. Background failures reach the report callback, which records them and
        // releases the test.
        var writer = new BackgroundPreferenceWriter(_ => throw new UnauthorizedAccessException(), error => { reports.Add(error); reported.TrySetResult(); });

        writer.Enqueue(A);
        // Enqueue does not throw; its failure arrives only through the report.
        await reported.Task;
        Assert.Throws<UnauthorizedAccessException>(() => writer.Save(B));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => writer.SaveAsync(C));
        // A failed write leaves the writer usable and idle.
        await writer.WhenIdle();
        // Exactly one report, from the queued write: the failures of Save and SaveAsync went to
        // their callers and were not reported.
        Assert.IsType<UnauthorizedAccessException>(Assert.Single(reports));
    }

    [Fact(Timeout = 10_000)]
    public async Task DisposingFinishesThePendingWriteAndTakesNoNewOnes()
    {
        var disk = new Disk<LocalState>();
        var writer = new BackgroundPreferenceWriter(disk.Save, error => throw error);

        writer.Enqueue(A);
        await disk.FirstStarted.Task;
        writer.Enqueue(B);
        // Dispose still waits for the queued B. C is enqueued after disposal has begun and is
        // dropped.
        var disposed = writer.DisposeAsync().AsTask();
        writer.Enqueue(C);
        Assert.False(disposed.IsCompleted);

        disk.Gate.SetResult();
        await disposed;
        // WhenIdle still completes after disposal.
        await writer.WhenIdle();
        Assert.Equal([A, B], disk.Written);
    }

    /// <summary>Records writes, holds the first on a gate and counts writes running at once.</summary>
    private sealed class Disk<T>
    {
        private int _running;
        private int _started;
        public List<T> Written { get; } = [];
        public int MostAtOnce { get; private set; }
        /// <summary>
        /// Continuations run asynchronously so that SetResult, called on the writer's thread, never
        /// runs the test's next steps inline there.
        /// </summary>
        public TaskCompletionSource FirstStarted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Gate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Save(T snapshot)
        {
            var running = Interlocked.Increment(ref _running);
            // The lock guards the read-modify-write of the peak across writer threads.
            lock (Written) MostAtOnce = Math.Max(MostAtOnce, running);
            try
            {
                // Only the first write waits on the gate; later writes go straight through.
                if (Interlocked.Increment(ref _started) == 1)
                {
                    FirstStarted.SetResult();
                    // A synchronous wait blocks the writer thread, as a slow disk would.
                    Gate.Task.Wait();
                }
                lock (Written) Written.Add(snapshot);
            }
            finally { Interlocked.Decrement(ref _running); }
        }
    }

    /// <summary>The demo needs no backend; any request fails the move.</summary>
    private sealed class Offline : HttpMessageHandler
    {
        /// <summary>
        /// Any request throws, so a demo move that reached the network would fail the test.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException($"演示内容不应请求后端：{request.RequestUri}");
    }
}
