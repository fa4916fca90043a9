/*
 * Records corner diagnostics as JSON lines in a temporary file, but only when an enable marker
 * file exists. Write and Sample queue records into a bounded channel, and a background task drains
 * that channel to the file. A second task ends tracing after three minutes. Dispose runs its body
 * only once: it queues an end record and completes the channel, so the drain loop finishes and the
 * file closes. A full queue, an I/O error or passing 20000 records also ends tracing through
 * Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using WELVORO.Windows.Configuration;

namespace WELVORO.Windows.Native;

/// <summary>
/// 临时角落控制诊断。只有临时目录中存在 corner-trace.enable 时才会打开。
/// 后台队列、样本数量和有效期都有上限；关闭后不再记录任何数据。
/// </summary>
internal sealed class CornerTrace : IDisposable
{
    /// <summary>
    /// The queue holds at most 2048 pending records; when it is full, TryWrite returns false and
    /// Write stops tracing.
    /// </summary>
    private readonly Channel<object> _events = Channel.CreateBounded<object>(2048);
    private readonly long _started = Stopwatch.GetTimestamp();
    private int _count;
    /// <summary>
    /// Holds 0 while tracing and 1 after Dispose; it is changed only through Interlocked so that
    /// concurrent callers agree.
    /// </summary>
    private int _stopped;

    internal bool IsActive => Volatile.Read(ref _stopped) == 0;

    private CornerTrace(StreamWriter output)
    {
        // The drain loop ends once Dispose completes the writer, and the using block then closes
        // the file; write or access errors stop tracing.
        Task.Run(async () =>
        {
            using (output)
            {
                try
                {
                    // IncludeFields makes public fields serialize as well as properties.
                    var options = new JsonSerializerOptions { IncludeFields = true };
                    await foreach (var item in _events.Reader.ReadAllAsync())
                    {
                        await output.WriteLineAsync(JsonSerializer.Serialize(item, options));
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    Dispose();
                }
            }
        });
        // Enforces the 180-second expiry announced in the start record.
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMinutes(3));
            Dispose();
        });
        Write("start", new { Process = Environment.ProcessId, ExpiresSeconds = 180, MaximumSamples = 20000 });
    }

    internal static CornerTrace? StartIfRequested()
    {
        var enable = Path.Combine(AppPaths.TempDirectory, "corner-trace.enable");
        if (!File.Exists(enable))
        {
            return null;
        }

        try
        {
            // Deleting the marker means each marker file enables a single trace session.
            File.Delete(enable);
            // FileMode.CreateNew throws if the file already exists; the IOException is caught
            // below, and no trace is started.
            var path = Path.Combine(AppPaths.TempDirectory, $"corner-trace-{DateTime.Now:yyyyMMdd-HHmmss-fff}.jsonl");
            var output = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                AutoFlush = true
            };
            return new CornerTrace(output);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal void Write(string kind, object data)
    {
        if (!IsActive)
        {
            return;
        }

        // Sequence numbers start at 1; record 20001 disposes instead of being queued.
        var index = Interlocked.Increment(ref _count);
        if (index > 20000)
        {
            Dispose();
            return;
        }

        // TryWrite also fails after the writer has completed, which ends tracing.
        if (!_events.Writer.TryWrite(new
        {
            Sequence = index,
            TimeMs = Stopwatch.GetElapsedTime(_started).TotalMilliseconds,
            Kind = kind,
            Data = data
        }))
        {
            Dispose();
        }
    }

    internal void Sample(
        Win32.Point point,
        Win32.Point inputPoint,
        Win32.Rect screen,
        nint monitor,
        Win32.Rect entry,
        int buffer,
        bool initializedBefore,
        bool armedBefore,
        CornerEntryGate gate,
        bool triggered,
        bool hidden)
    {
        if (!IsActive)
        {
            return;
        }

        // Reads both cursor positions at sampling time so they can be compared with the points
        // passed in.
        var getQueueSucceeded = Win32.GetCursorPos(out var getQueue);
        var getPhysicalSucceeded = Win32.GetPhysicalCursorPos(out var getPhysical);
        Write("sample", new
        {
            RedirectedPoint = point,
            InputPoint = inputPoint,
            Screen = screen,
            Monitor = monitor.ToInt64(),
            Entry = entry,
            Exit = gate.ExitArea,
            Buffer = buffer,
            InitializedBefore = initializedBefore,
            ArmedBefore = armedBefore,
            Armed = gate.IsArmed,
            Triggered = triggered,
            Hidden = hidden,
            GetQueueSucceeded = getQueueSucceeded,
            GetQueuePoint = getQueue,
            GetPhysicalSucceeded = getPhysicalSucceeded,
            GetPhysicalPoint = getPhysical
        });
    }

    public void Dispose()
    {
        // Only the first caller sets the flag to 1 and continues.
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
        {
            return;
        }

        // The end record is dropped if the queue is full.
        _events.Writer.TryWrite(new
        {
            Kind = "end",
            Samples = _count,
            DurationMs = Stopwatch.GetElapsedTime(_started).TotalMilliseconds
        });
        // Completing the writer lets ReadAllAsync return after the remaining queued records have
        // been written.
        _events.Writer.TryComplete();
    }
}
