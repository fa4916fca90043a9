/*
 * Drives the client update workflow: automatic or manual checks, download and install, and
 * remembering skipped versions, with the outcome exposed as a snapshot that callers read. All
 * state sits behind _gate, and each public call first compares the identity epoch; a changed epoch
 * cancels the running operation and drops the offer. BeginOperation marks a single background
 * operation busy, and the public entry points refuse new work while it is set. The async bodies
 * recheck IsCurrent after awaiting, so results of a cancelled or superseded run are discarded, and
 * Finish frees the busy flag only for the run that owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELVORO.Windows.Updates;

internal sealed class ClientUpdateCoordinator : IDisposable
{
    /// <summary>
    /// CheckDue skips while the last check started less than six hours ago. For example, a check
    /// started 5 hours earlier returns the current snapshot, while one started 6 hours earlier
    /// starts a new check.
    /// </summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private readonly string _currentVersion;
    /// <summary>
    /// Read on every public call. Null means no identity yet, which blocks checks and downloads.
    /// </summary>
    private readonly Func<string?> _identityEpoch;
    private readonly Func<string, CancellationToken, Task<UpdateOffer?>> _query;
    private readonly Func<UpdateOffer, Action<UpdateDownloadProgress>, CancellationToken, Task> _install;
    private readonly IClientUpdateStateStore _preferences;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly object _gate = new();
    /// <summary>
    /// Grows in memory only after SaveIgnoredVersions succeeds.
    /// </summary>
    private readonly HashSet<string> _ignored = new(StringComparer.Ordinal);
    private ClientUpdateSnapshot _snapshot;
    private UpdateOffer? _offer;
    private string? _offerIdentity;
    private string? _knownIdentity;
    /// <summary>
    /// Set when a check starts, so failed checks also count toward the interval. It is cleared on
    /// an identity change, so the next CheckDue runs at once.
    /// </summary>
    private DateTimeOffset? _lastCheck;
    private CancellationTokenSource? _operation;
    private Task _pending = Task.CompletedTask;
    private bool _busy;
    private bool _disposed;
    /// <summary>
    /// False after the ignored list failed to load. Dismiss then refuses to save over the unread
    /// file, and automatic notifications are withheld.
    /// </summary>
    private bool _preferencesReadable = true;

    public ClientUpdateCoordinator(string currentVersion, Func<string?> identityEpoch, Func<string, CancellationToken, Task<UpdateOffer?>> query, Func<UpdateOffer, Action<UpdateDownloadProgress>, CancellationToken, Task> install, IClientUpdateStateStore preferences, Func<DateTimeOffset>? utcNow = null)
    {
        _currentVersion = currentVersion;
        _identityEpoch = identityEpoch;
        _query = query;
        _install = install;
        _preferences = preferences;
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Captured up front so the first RefreshIdentityCore sees no change and keeps the
        // snapshot, including the load-error snapshot set below.
        _knownIdentity = identityEpoch();
        _snapshot = Empty("idle");
        try { _ignored.UnionWith(preferences.LoadIgnoredVersions()); }
        catch { _preferencesReadable = false; _snapshot = Empty("error", "无法读取更新偏好，已保留原文件；仍可手动检查更新。"); }
    }

    public Task PendingOperation { get { lock (_gate) return _pending; } }

    /// <summary>
    /// Raised under _gate, only after an automatic check whose offer is still current and not
    /// ignored.
    /// </summary>
    public event Action<UpdateOffer>? AutomaticUpdateAvailable;

    public ClientUpdateSnapshot Read() { lock (_gate) { RefreshIdentityCore(); return _snapshot; } }
    public void RefreshIdentity() { lock (_gate) RefreshIdentityCore(); }

    public ClientUpdateSnapshot CheckDue()
    {
        lock (_gate)
        {
            RefreshIdentityCore();
            if (_lastCheck.HasValue && _utcNow() - _lastCheck.Value < CheckInterval) return _snapshot;
            return BeginCheck(manual: false);
        }
    }

    public ClientUpdateSnapshot Check(bool manual = true)
    {
        lock (_gate) { RefreshIdentityCore(); return BeginCheck(manual); }
    }

    /// <summary>
    /// Requires an idle coordinator and an offer fetched under the current non-null identity. A
    /// ready snapshot is returned as is, so a repeat click cannot start a second install.
    /// </summary>
    public ClientUpdateSnapshot Download()
    {
        lock (_gate)
        {
            RefreshIdentityCore();
            if (_disposed || _busy || _offer is null || _offerIdentity != _knownIdentity || _knownIdentity is null) return _snapshot;
            if (_snapshot.State == "ready") return _snapshot;
            UpdateOffer offer = _offer;
            string identity = _knownIdentity;
            CancellationTokenSource cancellation = BeginOperation();
            _snapshot = Snapshot(offer, "downloading", "正在准备更新…");
            _pending = InstallAsync(offer, identity, cancellation);
            return _snapshot;
        }
    }

    public ClientUpdateSnapshot Dismiss()
    {
        lock (_gate)
        {
            RefreshIdentityCore();
            if (_disposed || _busy || _offer is null || _snapshot.State == "ready") return _snapshot;
            if (!_preferencesReadable)
            {
                _snapshot = _snapshot with { State = "error", Message = "无法读取更新偏好，未覆盖原文件；本次无法记住稍后。" };
                return _snapshot;
            }
            string version = _offer.Version;
            if (_ignored.Contains(version)) return _snapshot;
            CancellationTokenSource cancellation = BeginOperation();
            _pending = DismissAsync(version, _knownIdentity, cancellation);
            return _snapshot;
        }
    }

    /// <summary>
    /// Compares _pending before and after Dismiss within one lock to learn whether Dismiss started
    /// a save. It then awaits only that task, never an unrelated earlier one.
    /// </summary>
    public async Task<ClientUpdateSnapshot> DismissAndWait()
    {
        Task? wait = null;
        lock (_gate)
        {
            Task before = _pending;
            Dismiss();
            if (!ReferenceEquals(before, _pending)) wait = _pending;
        }
        if (wait is not null) await wait;
        return Read();
    }

    /// <summary>
    /// Caller holds _gate. Without an identity, only a manual check reports an error, and
    /// _lastCheck is not updated, so the next CheckDue retries.
    /// </summary>
    private ClientUpdateSnapshot BeginCheck(bool manual)
    {
        if (_disposed || _busy) return _snapshot;
        if (_knownIdentity is null)
        {
            if (manual) _snapshot = Empty("error", "客户端身份尚未就绪，请稍后重试。");
            return _snapshot;
        }
        _lastCheck = _utcNow();
        _offer = null;
        _offerIdentity = null;
        CancellationTokenSource cancellation = BeginOperation();
        _snapshot = Empty("checking", "正在检查更新…");
        _pending = CheckAsync(_knownIdentity, manual, cancellation);
        return _snapshot;
    }

    private CancellationTokenSource BeginOperation()
    {
        _busy = true;
        return _operation = new();
    }

    private async Task CheckAsync(string identity, bool manual, CancellationTokenSource cancellation)
    {
        // Returns to the caller, which still holds _gate, so the caller stores _pending before the
        // body runs.
        await Task.Yield();
        UpdateOffer? notification = null;
        try
        {
            lock (_gate) if (!IsCurrent(identity, cancellation)) return;
            UpdateOffer? offer = await _query(_currentVersion, cancellation.Token);
            offer?.Validate();
            lock (_gate)
            {
                if (!IsCurrent(identity, cancellation)) return;
                // Version.Parse compares numerically, so 1.10 is newer than 1.9. No offer, or an
                // offer that is not newer, counts as latest; malformed version text throws into
                // the catch.
                if (offer is null || Version.Parse(offer.Version) <= Version.Parse(_currentVersion))
                {
                    _snapshot = Empty("latest", "当前已是服务器指定版本。");
                    return;
                }
                _offer = offer;
                _offerIdentity = identity;
                _snapshot = Snapshot(offer, "available", "有可用更新。");
                // Only recorded here. The event is raised after Finish, so handlers see the
                // coordinator idle.
                if (!manual && !_snapshot.Ignored && _preferencesReadable) notification = offer;
            }
        }
        catch (Exception)
        {
            lock (_gate) if (IsCurrent(identity, cancellation)) _snapshot = Empty(manual ? "error" : "idle", manual ? "暂时无法检查更新，请稍后重试。" : "");
        }
        finally { Finish(cancellation); }
        if (notification is not null)
        {
            lock (_gate)
            {
                RefreshIdentityCore();
                // Rechecked because the identity, the offer or the ignored set may have changed
                // since the lock was released. The offer must also be the same object.
                if (_disposed || _knownIdentity != identity || _offer != notification || _ignored.Contains(notification.Version)) return;
                AutomaticUpdateAvailable?.Invoke(notification);
            }
        }
    }

    /// <summary>
    /// Queries the server again before installing, so the user installs what they confirmed.
    /// </summary>
    private async Task InstallAsync(UpdateOffer offer, string identity, CancellationTokenSource cancellation)
    {
        await Task.Yield();
        try
        {
            lock (_gate) if (!IsCurrent(identity, cancellation)) return;
            UpdateOffer? current = await _query(_currentVersion, cancellation.Token);
            current?.Validate();
            lock (_gate)
            {
                if (!IsCurrent(identity, cancellation)) return;
                if (current is null || Version.Parse(current.Version) <= Version.Parse(_currentVersion))
                {
                    _offer = null;
                    _offerIdentity = null;
                    _snapshot = Empty("latest", "当前没有可用更新。");
                    return;
                }
                // A mismatch in version, size, hash (ignoring case) or URL path replaces the offer
                // and asks for another click; a changed sha256 alone is enough. Query strings may
                // differ.
                if (current.Version != offer.Version || current.Bytes != offer.Bytes || !current.Sha256.Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase) || current.Url.GetLeftPart(UriPartial.Path) != offer.Url.GetLeftPart(UriPartial.Path))
                {
                    _offer = current;
                    _offerIdentity = identity;
                    _snapshot = Snapshot(current, "available", "更新内容已变化，请确认后重新点击更新。");
                    return;
                }
            }
            // The install runs outside _gate. A cancellation since the last check stops it here,
            // before it starts.
            cancellation.Token.ThrowIfCancellationRequested();
            // Progress is clamped to 0..offer.Bytes, so 120 reported for a 100-byte offer shows
            // 100. Reports are ignored once the run is no longer current.
            await _install(current, progress => { lock (_gate) { if (!IsCurrent(identity, cancellation)) return; _snapshot = _snapshot with { DownloadedBytes = Math.Clamp(progress.DownloadedBytes, 0, offer.Bytes), TotalBytes = offer.Bytes }; } }, cancellation.Token);
            lock (_gate) if (IsCurrent(identity, cancellation)) _snapshot = Snapshot(offer, "ready", "更新已就绪，正在完成安装。") with { DownloadedBytes = offer.Bytes };
        }
        catch (Exception)
        {
            lock (_gate) if (IsCurrent(identity, cancellation)) _snapshot = _snapshot with { State = "error", Message = "更新未完成，请重试或前往官网下载后重新安装。" };
        }
        finally { Finish(cancellation); }
    }

    /// <summary>
    /// Saves a copy of the ignored set plus the version on a worker thread. The in-memory set
    /// changes only after the save completes, so a failed save leaves it as it was.
    /// </summary>
    private async Task DismissAsync(string version, string? identity, CancellationTokenSource cancellation)
    {
        await Task.Yield();
        try
        {
            string[] next;
            lock (_gate)
            {
                if (!IsCurrent(identity, cancellation)) return;
                next = _ignored.Append(version).ToArray();
            }
            await Task.Run(() => _preferences.SaveIgnoredVersions(next), cancellation.Token);
            lock (_gate)
            {
                // Added even if the run is no longer current, since the save already completed.
                _ignored.Add(version);
                if (IsCurrent(identity, cancellation)) _snapshot = _snapshot with { Ignored = true, Message = "已记住稍后，不再自动提醒此版本。" };
            }
        }
        catch (Exception)
        {
            lock (_gate) if (IsCurrent(identity, cancellation)) _snapshot = _snapshot with { State = "error", Message = "无法保存稍后选择，已保留原更新偏好。" };
        }
        finally { Finish(cancellation); }
    }

    private bool IsCurrent(string? identity, CancellationTokenSource cancellation)
    {
        RefreshIdentityCore();
        return !_disposed && !cancellation.IsCancellationRequested && identity == _knownIdentity;
    }

    /// <summary>
    /// Caller holds _gate. An epoch change cancels the running operation and resets the offer, the
    /// check timer and the snapshot. _busy stays set until that operation's Finish, which blocks
    /// new work until then.
    /// </summary>
    private void RefreshIdentityCore()
    {
        string? current = _identityEpoch();
        if (current == _knownIdentity) return;
        _knownIdentity = current;
        _operation?.Cancel();
        _offer = null;
        _offerIdentity = null;
        _lastCheck = null;
        _snapshot = Empty("idle");
    }

    /// <summary>
    /// A superseded run's Finish leaves _operation and _busy to the newer run. Each token source is
    /// disposed here once.
    /// </summary>
    private void Finish(CancellationTokenSource cancellation)
    {
        lock (_gate)
        {
            if (ReferenceEquals(_operation, cancellation))
            {
                _operation = null;
                _busy = false;
            }
            cancellation.Dispose();
        }
    }

    private ClientUpdateSnapshot Empty(string state, string message = "") => new(_currentVersion, "", state, message, 0, 0, false);
    private ClientUpdateSnapshot Snapshot(UpdateOffer offer, string state, string message) => new(_currentVersion, offer.Version, state, message, 0, offer.Bytes, _ignored.Contains(offer.Version));

    /// <summary>
    /// Cancels the running operation. Its later steps see _disposed and leave the snapshot
    /// untouched.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _operation?.Cancel();
        }
    }
}
