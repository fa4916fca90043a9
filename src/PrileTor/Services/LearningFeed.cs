/*
 * Keeps one desktop learning session: its credential, its current batch of words and the cursor
 * within that batch. Every public operation that touches the network goes through Run, which lets
 * one operation proceed at a time through _operations. Run links its cancellation to shutdown, to
 * the current scope and to the caller, moves SyncState between states, and raises Changed when it
 * finishes. A 401 or 403 response is routed to Deny. Session changes go through Commit, which
 * validates and saves a new DesktopSession on the thread pool, then swaps it in together with the
 * displays, ids and path titles that Prepare built. ReplaceScope cancels work started under an
 * older scope, and the guard checks in FetchBatch and Query discard results from a superseded
 * session. Cursor moves bypass Commit and are queued to a background writer.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.QuickCapture;

namespace WELVORO.Windows.Services;

/// <summary>
/// Subscribers read Display, CurrentItemId and the flags from their Changed handler.
/// ChangeMayPronounce is true only while that handler runs.
/// </summary>
internal sealed class LearningFeed : IDisposable
{
    private readonly PrileTorApiClient _api;
    private readonly SessionStore _store;
    private readonly BackgroundCursorWriter _cursorWriter;
    private readonly Action<DesktopSession> _save;
    private readonly Func<DesktopSession> _load;
    /// <summary>
    /// Serializes operations. Run holds it across the whole action. Query and Home hold it only for
    /// short sections, so a network call from Query does not block moves.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Makes settings saves wait for each other, so two saves never run at once.
    /// </summary>
    private readonly SemaphoreSlim _settingsRequests = new(1, 1);
    /// <summary>
    /// Cancelled only by Dispose. Every operation token is linked to it, so disposing ends all
    /// pending work.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Incremented by every ReplaceScope. FetchBatch captures it before its request and abandons
    /// the result if it changed in the meantime.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Incremented only when an identity change replaces the scope. It feeds IdentityEpoch and the
    /// Query guard.
    /// </summary>
    private long _identityGeneration;
    /// <summary>
    /// The last 401 or 403 handled by Deny. While _contentDenied is set, Initialize rethrows it.
    /// </summary>
    private ApiException? _accessRejection;
    /// <summary>
    /// True while a SyncPosition report is in flight. A newer report uses it to decide whether to
    /// cancel the older one.
    /// </summary>
    private volatile bool _reporting;
    /// <summary>
    /// Replaced by ReplaceScope. Cancelling it aborts every queued or running operation whose token
    /// was linked to it.
    /// </summary>
    private CancellationTokenSource _scope = new();
    private CancellationTokenSource? _reportCancellation;
    /// <summary>
    /// Stays null until LoadState runs, which is why the public getters use null-conditional
    /// access.
    /// </summary>
    private DesktopSession _state = null!;
    /// <summary>
    /// _displays, _itemIds and _pathTitles are parallel arrays indexed by batch position.
    /// ApplyPrepared always replaces all three together.
    /// </summary>
    private WordDisplay[] _displays = Array.Empty<WordDisplay>();
    private string[] _itemIds = Array.Empty<string>();
    private string[][] _pathTitles = Array.Empty<string[]>();
    /// <summary>
    /// Together with _positionRequestOrder, this remembers the last 64 position request ids so a
    /// repeated id is ignored.
    /// </summary>
    private readonly HashSet<string> _positionRequests = new(StringComparer.Ordinal);
    private readonly Queue<string> _positionRequestOrder = new();
    /// <summary>
    /// Counts identity-changing operations that are queued or running. While it is nonzero, recent
    /// playback is hidden.
    /// </summary>
    private int _identityTransitions;
    private WordDisplay _currentDisplay = WordDisplay.NotConnected;
    private readonly RecentPlaybackHistory _recentPlayback = new();
    /// <summary>
    /// Set on sign-out or a 401. It makes HasCredential false, and it makes EnsureIdentity discard
    /// any stored credential.
    /// </summary>
    private bool _revoked;
    /// <summary>
    /// When set, Home shows no local batch and Initialize rethrows _accessRejection. Loading
    /// content or the demo clears it.
    /// </summary>
    private bool _contentDenied;
    /// <summary>
    /// Set by PrepareUpdateExit. Run, Query and CollectText refuse to start while it is true.
    /// </summary>
    private bool _updateExitPending;

    public event Action? Changed;
    public bool CanRetryLearning { get; private set; }
    public Exception? LastFailure { get; private set; }
    /// <summary>
    /// Takes one of three values: "connecting" while work is pending, "ready" after success,
    /// "blocked" after failure.
    /// </summary>
    public string SyncState { get; private set; } = "connecting";
    public bool ChangeMayPronounce { get; private set; }
    public bool RequiresExplicitLogin { get; private set; }
    public bool Busy { get; private set; }
    public bool HasPendingAuthentication => _state?.PendingAuthentication == true;
    public bool IsLocalDemo => _state?.Batch?.IsLocalDemo == true;
    public bool HasCredential => !RequiresExplicitLogin && !_revoked && _state?.Credential is not null;
    /// <summary>A batch with a current item is loaded, so the readers below may index it.</summary>
    public bool ContentReady => _state?.Batch?.CurrentIndex is int index && index < _itemIds.Length;
    public string? CurrentItemId => ContentReady ? _itemIds[_state.Batch!.CurrentIndex!.Value] : null;
    /// <summary>
    /// Takes the first id in the batch response's scope_path_item_ids, or null when that list is
    /// empty.
    /// </summary>
    public string? CurrentLibraryId => ContentReady ? Wire.Array(Wire.Get(_state.Batch!.Response, "scope_path_item_ids")).Select(Wire.Text).FirstOrDefault() : null;
    public IReadOnlyList<string> CurrentPathTitles => ContentReady ? _pathTitles[_state.Batch!.CurrentIndex!.Value] : Array.Empty<string>();

    /// <summary>
    /// Loaded content shows the current word. A session that requires login shows the signed-out
    /// display. Anything else shows a fixed waiting placeholder.
    /// </summary>
    public WordDisplay Display =>
        ContentReady
            ? _currentDisplay
            : RequiresExplicitLogin
                ? WordDisplay.SignedOut
                : new WordDisplay("如影随形背单词", "", "等待学习内容", "请登录 PrileTor 并选择学习范围。", null);

    /// <summary>
    /// Each dependency falls back to a default. Full saves and loads go to the session store, while
    /// cursor snapshots go through a separate writer that calls SaveCursor.
    /// </summary>
    public LearningFeed(
        PrileTorApiClient? api = null,
        SessionStore? store = null,
        Action<DesktopSession>? saveCursor = null,
        Action<DesktopSession>? save = null,
        Func<DesktopSession>? load = null)
    {
        _api = api ?? new();
        _store = store ?? new();
        _save = save ?? _store.Save;
        _load = load ?? _store.LoadOrCreate;
        _cursorWriter = new(saveCursor ?? (snapshot => _store.SaveCursor(snapshot)));
    }

    /// <summary>
    /// Sets only the in-memory requirement and hides history. The stored session changes only when
    /// a later operation commits it.
    /// </summary>
    public void RequireExplicitLogin()
    {
        RequiresExplicitLogin = true;
        _recentPlayback.Clear();
    }

    /// <summary>
    /// Recent words are shown only when no identity change is queued, content is loaded, the
    /// session is the demo or has a usable credential, and no credential is half-created.
    /// </summary>
    private bool CanReadRecentPlayback =>
        _identityTransitions == 0
        && ContentReady
        && (IsLocalDemo || HasCredential)
        && _state?.PendingCredential is null;

    /// <summary>
    /// When reading is not allowed it returns an empty history's payload, so a caller never sees
    /// words recorded under another identity.
    /// </summary>
    public object RecentPlayback() => CanReadRecentPlayback ? _recentPlayback.Payload : new RecentPlaybackHistory().Payload;
    /// <summary>
    /// A string snapshot of identity such as "3:abc:True:False". It changes whenever the identity
    /// generation, session id, credential usability or login requirement changes.
    /// </summary>
    internal string IdentityEpoch => $"{_identityGeneration}:{_state?.SessionId}:{HasCredential}:{RequiresExplicitLogin}";

    internal Task<Updates.UpdateOffer?> CheckClientUpdate(string version, CancellationToken cancellation) =>
        _api.CheckUpdate(version, HasCredential && !RequiresExplicitLogin ? _state.Credential : null, cancellation);

    /// <summary>
    /// Runs outside Run and without _operations. It fetches an "index" ticket, then sends the
    /// capture with that ticket. It rechecks the capture's epoch after each await, so a capture
    /// begun under another identity ends in cancellation instead of being stored.
    /// </summary>
    internal async Task<string> CollectText(TextCapture capture, CancellationToken cancellation)
    {
        if (_updateExitPending || capture.Epoch != IdentityEpoch || !HasCredential) throw new OperationCanceledException();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, cancellation);
        var device = _state.DeviceId;
        var ticket = await _api.Ticket(device, "index", _state.Credential, stop.Token);
        if (capture.Epoch != IdentityEpoch || _updateExitPending) throw new OperationCanceledException();
        var response = await _api.CollectText(capture, device, Wire.Text(ticket, "ticket"), stop.Token);
        if (capture.Epoch != IdentityEpoch || _updateExitPending) throw new OperationCanceledException();
        var itemId = Wire.Text(Wire.Get(response, "item"), "item_id");
        // The returned item id must pass Wire.Id. Otherwise Wire.Invalid() is thrown.
        if (!Wire.Id(itemId)) throw Wire.Invalid();
        return itemId;
    }

    /// <summary>
    /// Cancels everything linked to the old scope and starts a new one. Bumping _generation makes
    /// any in-flight FetchBatch reject its own result.
    /// </summary>
    private void ReplaceScope(bool identityChange = false, bool preserveRetry = false)
    {
        _generation++;
        // The old source is cancelled before it is disposed, so operations holding its token
        // observe the cancellation.
        _scope.Cancel();
        _scope.Dispose();
        _scope = new();
        if (identityChange)
        {
            _identityGeneration++;
            // An identity change also cancels a pending position report, so a report never goes
            // out under another account.
            _reportCancellation?.Cancel();
            _recentPlayback.Clear();
        }
        // PrepareUpdateExit passes preserveRetry so a pending retry offer survives the exit
        // attempt.
        if (!preserveRetry) CanRetryLearning = false;
    }

    /// <summary>
    /// Records the current word into recent playback before raising Changed. The finally block
    /// resets ChangeMayPronounce even if a handler throws.
    /// </summary>
    private void Notify(bool mayPronounce = false)
    {
        if (CanReadRecentPlayback && CurrentItemId is { } currentId)
            _recentPlayback.Record(currentId, _currentDisplay.Word, _currentDisplay.FullMeaning, _currentDisplay.Phonetic);
        ChangeMayPronounce = mayPronounce;
        try { Changed?.Invoke(); }
        finally { ChangeMayPronounce = false; }
    }

    /// <summary>
    /// Sequence: refuse during update exit, optionally replace the scope, link the tokens, wait for
    /// _operations, run the action, then classify the outcome. The finally block always releases
    /// the gate and notifies, unless the feed has been disposed.
    /// </summary>
    private async Task<T> Run<T>(Func<CancellationToken, Task<T>> action, bool replaceScope = false, bool learning = false, bool mayPronounce = false, CancellationToken cancellation = default, bool identityChange = false)
    {
        if (_updateExitPending) throw new OperationCanceledException();
        // The scope is replaced before the tokens are linked, so this operation uses the new scope
        // while queued and running operations on the old one are cancelled.
        if (replaceScope) ReplaceScope(identityChange);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _scope.Token, cancellation);
        var ct = operation.Token;
        // The counter rises before the wait, so history stays hidden while the identity change is
        // still queued. It is undone if the wait itself fails.
        if (identityChange) _identityTransitions++;
        try { await _operations.WaitAsync(ct); }
        catch
        {
            if (identityChange) _identityTransitions--;
            throw;
        }
        Busy = true;
        var previousSyncState = SyncState;
        SyncState = "connecting";
        try
        {
            ct.ThrowIfCancellationRequested();
            var value = await action(ct);
            // Checking again after the action keeps a result produced under a cancelled scope from
            // being reported as success.
            ct.ThrowIfCancellationRequested();
            if (learning) CanRetryLearning = false;
            LastFailure = null;
            if (SyncState == "connecting") SyncState = "ready";
            return value;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            SyncState = previousSyncState;
            throw new OperationCanceledException(ct);
        }
        catch (ApiException error) when (error.Status is 401 or 403)
        {
            await Deny(error);
            throw;
        }
        catch (Exception ex)
        {
            LastFailure = ex;
            if (learning)
                CanRetryLearning = (HasPendingAuthentication || (!ContentReady && !RequiresExplicitLogin)) && ApiException.IsTransient(ex);
            SyncState = "blocked";
            throw;
        }
        finally
        {
            if (identityChange) _identityTransitions--;
            Busy = false;
            _operations.Release();
            // Pronunciation is allowed only on an uncancelled success. No notification is raised
            // after Dispose.
            if (!_stop.IsCancellationRequested) Notify(mayPronounce && !ct.IsCancellationRequested && LastFailure is null);
        }
    }

    /// <summary>
    /// Adapts a task without a result to the generic Run. A membership-denied error in a learning
    /// operation is swallowed when the demo is loaded and playable, so the caller continues on demo
    /// content.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action, bool replaceScope = false, bool learning = false, bool mayPronounce = false, CancellationToken cancellation = default, bool identityChange = false)
    {
        try
        {
            await Run(async ct => { await action(ct); return true; }, replaceScope, learning, mayPronounce, cancellation, identityChange);
        }
        catch (ApiException error) when (learning && error.MembershipDenied && IsLocalDemo && ContentReady)
        {
        }
    }

    /// <summary>
    /// On 401, the session is rebuilt keeping only the device id, with login required and the demo
    /// batch. On 403, the session is kept but its batch becomes the demo, when membership is
    /// denied, or nothing. A membership denial then counts as recovered and SyncState goes back to
    /// "ready".
    /// </summary>
    private async Task Deny(ApiException error)
    {
        _recentPlayback.Clear();
        CanRetryLearning = false;
        LastFailure = error;
        _accessRejection = error;
        SyncState = "blocked";
        _contentDenied = true;
        if (error.Status == 401) { RequiresExplicitLogin = true; _revoked = true; }
        if (_state is null) { Notify(); return; }
        var cleared = error.Status == 401
            ? new DesktopSession{DeviceId=_state.DeviceId,RequiresExplicitLogin=true,Batch=ClientDemo.Batch(true)}
            : _state with { Batch = error.MembershipDenied
                ? ClientDemo.Batch(true) with { ProgressSequence = _state.ProgressSequence }
                : null };
        // The in-memory state is swapped and announced before the save, so the interface stops
        // showing denied content even if writing is slow.
        _state = cleared; ApplyPrepared(Prepare(cleared));
        if (error.MembershipDenied) { _contentDenied = false; _accessRejection = null; LastFailure = null; SyncState = "ready"; }
        _reportCancellation?.Cancel();
        Notify();
        // A storage or cryptography failure during the save is wrapped in
        // LearningIsolationException together with the original denial, recorded and rethrown.
        try { await Task.Run(() => _save(cleared)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            var isolation = new LearningIsolationException(error, ex);
            LastFailure = isolation; Notify(); throw isolation;
        }
    }

    /// <summary>
    /// Loads state and settles a pending login first. Then it either enforces sign-out, falls back
    /// to the demo without a credential, rethrows a stored denial, or establishes identity and
    /// fetches a batch before placing the cursor.
    /// </summary>
    public Task Initialize(bool random) => Run(async ct =>
    {
        await LoadState();
        await RecoverPendingAuthentication(ct);
        if (RequiresExplicitLogin) { await EnforceSignedOutCore(ct); return; }
        if (_state.Credential is null) { await UseDemo(ct); return; }
        if (_contentDenied && _accessRejection is { } deniedAccess) throw deniedAccess;
        await EnsureIdentity(ct);
        // refreshDemo lets FetchBatch ask the server even when the demo is currently loaded.
        if (_state.Batch is null || IsLocalDemo) await FetchBatch(true, ct, refreshDemo: true);
        await RestoreOrFirst(random, ct);
    }, learning: true, mayPronounce: true);

    public Task EnforceSignedOut() => Run(async ct =>
    {
        await LoadState();
        await EnforceSignedOutCore(ct);
    }, replaceScope:true, identityChange:true);

    /// <summary>
    /// Commits a fresh signed-out session with the demo batch when anything signed-in remains
    /// stored. Otherwise it only ensures that the demo is loaded.
    /// </summary>
    private async Task EnforceSignedOutCore(CancellationToken ct)
    {
        RequiresExplicitLogin = true;
        _revoked = true;
        _contentDenied = true;
        if (_state.RequiresExplicitLogin is false || _state.Credential is not null || _state.PendingCredential is not null || _state.Batch is not null)
            await Commit(new() { DeviceId = _state.DeviceId, RequiresExplicitLogin = true, Batch = ClientDemo.Batch(true) });
        else
            await UseDemo(ct);
    }

    /// <summary>
    /// Runs only once, while _state is still null. The load happens on the thread pool. A stored
    /// batch that is unplayable, independent but not the demo, or a demo whose revision is not 3 is
    /// dropped and saved back before use.
    /// </summary>
    private async Task LoadState()
    {
        if (_state is not null) return;
        var value = await Task.Run(() =>
        {
            var loaded = _load();
            var batch = loaded.Batch;
            if (batch is not null && (!batch.IsPlayable || (batch.IsIndependent && !batch.IsLocalDemo) || (batch.IsLocalDemo && batch.Revision != 3)))
            {
                loaded = loaded with { Batch = null };
                _save(loaded);
            }
            return (loaded, prepared: Prepare(loaded));
        });
        _stop.Token.ThrowIfCancellationRequested();
        _state = value.loaded;
        ApplyPrepared(value.prepared);
        // The OR means loading can add a login requirement but never clears one already set in
        // memory.
        RequiresExplicitLogin |= _state.RequiresExplicitLogin;
    }

    /// <summary>
    /// Ensures a usable credential. It drops a revoked credential, then tries to register and
    /// promote a credential left pending by an interrupted creation. If none remains, it creates an
    /// anonymous one. Without explicitLogin it refuses while login is required.
    /// </summary>
    private async Task EnsureIdentity(CancellationToken ct, bool explicitLogin = false)
    {
        await LoadState();
        await RecoverPendingAuthentication(ct);
        if (RequiresExplicitLogin && !explicitLogin)
            throw new InvalidOperationException("请先登录 PrileTor。");
        if (_revoked && _state.Credential is not null)
            await Commit(new() { DeviceId = _state.DeviceId, RequiresExplicitLogin = RequiresExplicitLogin });

        if (_state.PendingCredential is not null)
        {
            try
            {
                await _api.Register(_state.DeviceId, _state.PendingCredential, ct);
                await Promote(_state.PendingCredential);
            }
            catch (ApiException error) when (error.Status == 401)
            {
                await Commit(_state with
                {
                    PendingCredential = null,
                    PendingAuthentication = false
                });
            }
        }
        if (_state.Credential is null) await CreateAnonymous(ct, true);
        _revoked = false;
    }

    /// <summary>
    /// Acts only when a pending credential was staged for authentication. The register reply must
    /// echo this device id, report bound as true and carry a positive integer uid before the
    /// credential is promoted into a new session with an empty batch.
    /// </summary>
    private async Task RecoverPendingAuthentication(CancellationToken ct)
    {
        if (_state is null
            || !_state.PendingAuthentication
            || _state.PendingCredential is not { } pending) return;

        JsonElement reply;
        try { reply = await _api.Register(_state.DeviceId, pending, ct); }
        catch (ApiException error) when (error.Status == 401)
        {
            await Commit(_state with { PendingCredential = null, PendingAuthentication = false }, ct);
            return;
        }
        catch (ApiException error) when (error.Status == 403)
        {
            throw new InvalidOperationException("无法确认待处理登录结果。", error);
        }
        ct.ThrowIfCancellationRequested();
        if (Wire.Text(reply, "device_id") != _state.DeviceId
            || Wire.Get(reply, "bound").ValueKind is not JsonValueKind.True
            || Wire.Get(reply, "uid").ValueKind is not JsonValueKind.Number
            || !Wire.Get(reply, "uid").TryGetInt64(out var uid)
            || uid <= 0)
            throw Wire.Invalid();
        await Commit(_state with
        {
            SessionId = Guid.NewGuid().ToString(),
            Credential = pending,
            PendingCredential = null,
            PendingAuthentication = false,
            RequiresExplicitLogin = false,
            Batch = null,
            ProgressSequence = 0
        }, ct);
        RequiresExplicitLogin = false;
        _revoked = false;
        _contentDenied = false;
        _accessRejection = null;
    }

    /// <summary>
    /// Creates 32 random bytes, written as 64 lowercase hex characters. The candidate is persisted
    /// as pending before it is sent, so a credential the server accepted just before a crash can
    /// still be recovered. Throws if a candidate is already pending.
    /// </summary>
    private async Task<string> StageCandidate(bool authentication = false)
    {
        if (_state is null || _state.PendingCredential is not null) throw Wire.Invalid();
        var bytes = RandomNumberGenerator.GetBytes(32);
        var candidate = Convert.ToHexString(bytes).ToLowerInvariant();
        CryptographicOperations.ZeroMemory(bytes);
        await Commit(_state with
        {
            PendingCredential = candidate,
            PendingAuthentication = authentication
        });
        return candidate;
    }

    /// <summary>
    /// Sends the candidate, checks any echoed token, promotes it, then registers it. Transient
    /// failures leave the candidate pending for EnsureIdentity to retry.
    /// </summary>
    private async Task CreateAnonymous(CancellationToken ct, bool canRotate)
    {
        var candidate = await StageCandidate();
        try
        {
            ConfirmCredential(await _api.Anonymous(_state.DeviceId, candidate, ct), candidate);
            await Promote(candidate);
            await _api.Register(_state.DeviceId, candidate, ct);
        }
        catch (ApiException error) when (error.Status == 409 && canRotate && _state.PendingCredential == candidate)
        {
            await Commit(new() { RequiresExplicitLogin = RequiresExplicitLogin });
            await CreateAnonymous(ct, false);
        }
        catch (ApiException error) when (DefinitiveRejection(error) && _state.PendingCredential == candidate)
        {
            await Commit(_state with { PendingCredential = null, PendingAuthentication = false });
            throw;
        }
    }

    /// <summary>
    /// True for 4xx except 408 and 429. For example 400 and 403 are definitive, while 408, 429 and
    /// 500 are treated as retryable.
    /// </summary>
    private static bool DefinitiveRejection(ApiException error) =>
        error.Status is >= 400 and < 500 and not 408 and not 429;

    /// <summary>
    /// The reply must be an object. The first non-blank value among the token keys must equal the
    /// candidate. A reply with none of them is accepted.
    /// </summary>
    private static void ConfirmCredential(JsonElement reply, string expected)
    {
        if (reply.ValueKind != JsonValueKind.Object) throw Wire.Invalid();
        var returned = new[] { "token", "api_token", "access_token" }
            .Select(key => Wire.OptionalText(reply, key)?.Trim())
            .FirstOrDefault(t => !string.IsNullOrEmpty(t));
        if (returned is not null && returned != expected) throw Wire.Invalid();
    }

    /// <summary>
    /// The candidate must still be the pending one. Promotion starts a new session id, empties the
    /// batch and resets the progress sequence to 0. The login requirement is kept unless this came
    /// from authentication.
    /// </summary>
    private async Task Promote(string candidate, bool authenticated = false)
    {
        if (_state?.PendingCredential != candidate) throw Wire.Invalid();
        await Commit(_state with
        {
            SessionId = Guid.NewGuid().ToString(),
            Credential = candidate,
            PendingCredential = null,
            PendingAuthentication = false,
            Batch = null,
            ProgressSequence = 0,
            RequiresExplicitLogin = !authenticated && _state.RequiresExplicitLogin
        });
        _revoked = false;
        _accessRejection = null;
    }

    /// <summary>
    /// The code must be non-blank, at most 4096 characters and free of control characters. The
    /// positional flags are replaceScope, learning and mayPronounce.
    /// </summary>
    public Task Authenticate(string code, bool random) => Run(async ct =>
    {
        if (string.IsNullOrWhiteSpace(code) || code.Length > 4096 || code.Any(char.IsControl))
            throw Wire.Invalid();
        await EnsureIdentity(ct, explicitLogin:true);
        await AuthenticateCore(code, random, ct);
    }, true, true, true, identityChange:true);

    public Task LoginLocalDevelopment(bool random) => Run(async ct =>
    {
        await EnsureIdentity(ct);
        var local = await _api.LocalAuthCode(_state.Credential!, ct);
        // If the server already considers this credential authenticated, login ends by fetching
        // content without exchanging a code.
        if (Wire.Get(local, "already_authenticated").ValueKind is JsonValueKind.True)
        {
            RequiresExplicitLogin = false;
            _contentDenied = false;
            await FetchBatch(true, ct);
            await RestoreOrFirst(random, ct);
            return;
        }
        var code = Wire.Text(local, "code");
        if (string.IsNullOrWhiteSpace(code) || code.Length > 4096 || code.Any(char.IsControl))
            throw Wire.Invalid();
        await AuthenticateCore(code, random, ct);
    }, true, true, true, identityChange:true);

    /// <summary>
    /// Uses the current credential to authorize binding the login to a freshly staged candidate.
    /// After promotion, the candidate is registered and a first batch is fetched.
    /// </summary>
    private async Task AuthenticateCore(string code, bool random, CancellationToken ct)
    {
        var credential = _state.Credential!;
        var candidate = await StageCandidate(authentication:true);
        try
        {
            ConfirmCredential(await _api.Authenticate(code, credential, candidate, ct), candidate);
            await Promote(candidate, authenticated:true);
            RequiresExplicitLogin = false;
            _contentDenied = false;
        }
        catch (ApiException error) when (DefinitiveRejection(error))
        {
            await Commit(_state with { PendingCredential = null, PendingAuthentication = false }, ct);
            // On 401, the previous credential is registered again and a message says the original
            // session was kept.
            if (error.Status == 401)
            {
                await _api.Register(_state.DeviceId, credential, ct);
                throw new InvalidOperationException("本次登录未完成，原会话已保留。", error);
            }
            throw;
        }
        await _api.Register(_state.DeviceId, candidate, ct);
        await FetchBatch(true, ct);
        await RestoreOrFirst(random, ct);
    }

    /// <summary>
    /// Clears the local session before calling the server, so sign-out holds even when the server
    /// is unreachable. Returns false only for network-type failures, which includes a timeout that
    /// is not the caller's cancellation. A 401 counts as success.
    /// </summary>
    public Task<bool> Logout() => Run(async ct =>
    {
        await LoadState();
        var device = _state.DeviceId;
        var credential = _state.Credential;
        RequiresExplicitLogin = true;
        _revoked = true;
        _contentDenied = true;
        await Commit(new()
        {
            DeviceId = device,
            RequiresExplicitLogin = true,
            Batch = ClientDemo.Batch(true)
        });
        if (credential is null) return true;
        try { await _api.Logout(device, credential, ct); return true; }
        catch (ApiException error) when (error.Status == 401) { return true; }
        catch (Exception error) when (error is ApiException or HttpRequestException or TimeoutException or IOException or JsonException || (error is TaskCanceledException && !ct.IsCancellationRequested)) { return false; }
    }, replaceScope:true, identityChange:true);

    /// <summary>
    /// Drops the batch at once and announces it, then saves directly instead of through Commit.
    /// </summary>
    private async Task InvalidateSelectionBatch()
    {
        if (_state.Batch is null) return;
        var cleared = _state with { Batch = null };
        _state = cleared;
        ApplyPrepared(Prepare(cleared));
        _recentPlayback.Clear();
        Notify();
        await Task.Run(() => _save(cleared));
    }

    public Task Refresh(bool random, bool selectionChanged = false) => Run(async ct =>
    {
        await LoadState();
        ct.ThrowIfCancellationRequested();
        // A changed selection discards the old batch before any fetch, so words from the previous
        // selection are not shown.
        if (selectionChanged && HasCredential) await InvalidateSelectionBatch();
        await RecoverPendingAuthentication(ct);
        if (RequiresExplicitLogin) { await EnforceSignedOutCore(ct); return; }
        if (_state.Credential is null) await UseDemo(ct);
        else { await EnsureIdentity(ct); await FetchBatch(true, ct, refreshDemo: true); await RestoreOrFirst(random, ct); }
    }, replaceScope:true, learning:true, mayPronounce:true);

    public Task RetryLearning(bool random, CancellationToken ct) => Run(async token =>
    {
        // Does nothing unless a retry was offered and either authentication is pending or there is
        // no content and no login requirement.
        if (!CanRetryLearning || (!HasPendingAuthentication && (ContentReady || RequiresExplicitLogin))) return;
        await RecoverPendingAuthentication(token);
        if (RequiresExplicitLogin) { await EnforceSignedOutCore(token); return; }
        await EnsureIdentity(token);
        await FetchBatch(true, token);
        await RestoreOrFirst(random, token);
    }, learning: true, mayPronounce: true, cancellation: ct);

    public Task Resume() => Task.CompletedTask;

    /// <summary>
    /// Reports the current position for a page's request. Each request id is taken once (the
    /// most recent 64 are remembered). Nothing is sent for the demo or without a credential.
    /// Network failures are only recorded, because the page simply asks again; a 401 or 403 still
    /// goes through Deny inside Run.
    /// </summary>
    public async Task SyncPosition(string requestId)
    {
        // A repeated id returns here, before any report is started.
        if (!_positionRequests.Add(requestId)) return;
        _positionRequestOrder.Enqueue(requestId);
        if (_positionRequestOrder.Count > 64) _positionRequests.Remove(_positionRequestOrder.Dequeue());
        // A newer request supersedes a report still in flight, since it reports the current
        // position anyway. An identity change cancels this source, so a report never goes out
        // under another account.
        if (_reporting) _reportCancellation?.Cancel();
        using var report = new CancellationTokenSource();
        // Stored so that a newer report, Commit or an identity change can cancel this one.
        _reportCancellation = report;
        _reporting = true;
        try
        {
            await Run(async ct =>
            {
                await LoadState();
                // Demo content or a missing credential ends the report quietly.
                if (!ContentReady || IsLocalDemo || !HasCredential) return;
                var batch = _state.Batch!;
                await _api.Progress(new WelvoroProgress(1, requestId, batch.Revision, batch.RequestId, CurrentItemId, batch.CurrentIndex!.Value, batch.ProgressSequence), _state.Credential!, ct);
            }, cancellation: report.Token);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TimeoutException) { }
        finally
        {
            // Only the report that is still the latest clears the fields, so an older report
            // finishing cannot reset a newer one.
            if (ReferenceEquals(_reportCancellation, report)) { _reportCancellation = null; _reporting = false; }
        }
    }

    /// <summary>
    /// Validity is checked both before queuing and again inside Run, because the history can change
    /// while the operation waits for the gate.
    /// </summary>
    public Task ReplayRecentWord(string itemId, CancellationToken cancellation = default)
    {
        if (!Wire.Id(itemId) || !CanReadRecentPlayback || !_recentPlayback.Contains(itemId))
            return Task.FromException(new InvalidOperationException("当前无法回放该单词。"));
        return Run(async ct =>
        {
            if (!CanReadRecentPlayback || !_recentPlayback.Contains(itemId))
                throw new InvalidOperationException("当前无法回放该单词。");
            // For the demo, the cursor jumps straight to the word's index, with index + 1 words
            // counted as shown.
            if (IsLocalDemo)
            {
                var index = Array.IndexOf(_itemIds, itemId);
                if (index < 0) throw new InvalidOperationException("当前无法回放该单词。");
                ct.ThrowIfCancellationRequested();
                MoveCursor(_state.Batch!, index, index + 1);
                return;
            }
            await FetchBatch(false, ct, itemId);
            await RestoreOrFirst(false, ct);
            // If the server did not land on the requested word, it is removed from history so it
            // is not offered again.
            if (CurrentItemId != itemId) _recentPlayback.Remove(itemId);
        }, learning: true, mayPronounce: true, cancellation: cancellation);
    }

    /// <summary>
    /// Going back wraps around. With 5 items at index 0, (0 + 5 - 1) % 5 = 4. With no index yet, (1
    /// + 4) % 5 = 0. Going forward from 4 gives 0.
    /// </summary>
    public Task Move(bool previous, bool automatic, bool random, CancellationToken cancellation = default) => Run(async ct =>
    {
        if (_state is null) await LoadState();
        if (!IsLocalDemo && !HasCredential) await UseDemo(ct);
        if (_state.Batch is null) await FetchBatch(true, ct);
        var batch = _state.Batch;
        if (batch is null || _itemIds.Length == 0) return;

        // A forward step fetches the next batch when automatic play has shown every item, or when
        // a manual step is at the last index.
        if (!previous && (automatic
            ? batch.DisplayCount >= _itemIds.Length
            : batch.CurrentIndex == _itemIds.Length - 1))
        {
            await FetchBatch(false, ct);
            batch = _state.Batch;
            if (batch is null || _itemIds.Length == 0) return;
        }

        var index = previous
            ? ((batch.CurrentIndex ?? 1) + _itemIds.Length - 1) % _itemIds.Length
            : automatic && random
                ? Random.Shared.Next(_itemIds.Length)
                : ((batch.CurrentIndex ?? -1) + 1) % _itemIds.Length;
        // Going back resets the shown count to index + 1. Going forward adds one, capped at the
        // item count.
        var displayCount = previous ? index + 1 : Math.Min(batch.DisplayCount + 1, _itemIds.Length);
        ct.ThrowIfCancellationRequested();
        MoveCursor(batch, index, displayCount);
    }, learning: true, mayPronounce: true, cancellation: cancellation);

    /// <summary>
    /// Places the cursor only when none is set: at a random item, or at item 0, with a shown count
    /// of 1.
    /// </summary>
    private Task RestoreOrFirst(bool random, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var batch = _state.Batch;
        if (batch is null || _itemIds.Length == 0) return Task.CompletedTask;
        if (batch.CurrentIndex is null)
            MoveCursor(batch, random ? Random.Shared.Next(_itemIds.Length) : 0, 1);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the demo batch when restarting or when something else is loaded, and carries the
    /// progress sequence over so cursor numbering keeps rising.
    /// </summary>
    private async Task UseDemo(CancellationToken ct, bool restart = false)
    {
        if (restart || !IsLocalDemo)
        {
            await Commit(_state with { Batch = ClientDemo.Batch(!restart) with { ProgressSequence = _state.ProgressSequence } }, ct);
        }
        _contentDenied = false; _accessRejection = null;
    }

    /// <summary>
    /// Without a credential, or on demo content without refreshDemo, it falls back to the demo.
    /// Otherwise it snapshots the generation, session, credential and previous batch before
    /// requesting.
    /// </summary>
    private async Task FetchBatch(bool bootstrap, CancellationToken ct, string? replayItemId = null, bool refreshDemo = false)
    {
        if ((IsLocalDemo && !refreshDemo) || _state.Credential is null)
        {
            await UseDemo(ct, restart:!bootstrap);
            return;
        }
        var previous = _state.Batch;
        var sessionId = _state.SessionId;
        var credential = _state.Credential;
        var generation = _generation;
        var requestId = Guid.NewGuid().ToString();
        // A bootstrap, or an unplayable previous batch, asks for a fresh one-item batch. Otherwise
        // the previous batch builds the follow-up request, optionally aimed at a replayed item.
        object query = bootstrap || previous?.IsPlayable != true ? new { Count = 1, RequestId = requestId } : previous.NextRequest(requestId, replayItemId);
        WelvoroBatch result;
        try
        {
            result = await _api.Batch(query, requestId, credential, ct);
        }
        catch (ApiException error) when (error.Status == 403 && error.Code == "CLIENT_LOGIN_REQUIRED")
        {
            guard();
            await UseDemo(ct);
            return;
        }
        catch (ApiException error) when (!bootstrap && error.Status == 409 && error.Code == "WELVORO_SELECTION_CHANGED")
        {
            guard();
            await InvalidateSelectionBatch();
            // Cleared so the guard compares against the now-empty batch instead of the dropped
            // one.
            previous = null;
            guard();
            requestId = Guid.NewGuid().ToString();
            result = await _api.Batch(new { Count = 1, RequestId = requestId }, requestId, credential, ct);
        }
        guard();
        // The local progress sequence replaces the server batch's sequence.
        await Commit(_state with { Batch = result with { ProgressSequence = _state.ProgressSequence } }, ct);
        _contentDenied = false; _accessRejection = null;
        // Throws cancellation when the scope generation, session, credential or batch context
        // changed during an await.
        void guard()
        {
            ct.ThrowIfCancellationRequested();
            if (generation != _generation || _state?.SessionId != sessionId || _state.Credential != credential || !SameBatchContext(previous, _state.Batch)) throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Null matches only null. Otherwise the request id, revision, scope root, next item and full
    /// scope path must all match.
    /// </summary>
    internal static bool SameBatchContext(WelvoroBatch? left, WelvoroBatch? right) =>
        left is null
            ? right is null
            : right is not null
                && left.RequestId == right.RequestId
                && left.Revision == right.Revision
                && Wire.OptionalText(left.Response, "scope_root_item_id") == Wire.OptionalText(right.Response, "scope_root_item_id")
                && Wire.OptionalText(left.Response, "next_item_id") == Wire.OptionalText(right.Response, "next_item_id")
                && Wire.Array(Wire.Get(left.Response, "scope_path_item_ids")).Select(Wire.Text)
                   .SequenceEqual(Wire.Array(Wire.Get(right.Response, "scope_path_item_ids")).Select(Wire.Text));

    /// <summary>
    /// Signed-out, credential-less and demo sessions get the demo home under the gate, with no
    /// network call. Otherwise the server home is overlaid with the local batch, unless the session
    /// is revoked or denied.
    /// </summary>
    public async Task<JsonNode> Home(bool paused)
    {
        await _operations.WaitAsync(_stop.Token);
        try { await LoadState(); if (RequiresExplicitLogin || _state.Credential is null || IsLocalDemo) { if (!IsLocalDemo) await UseDemo(_stop.Token); return WelvoroBatch.Overlay(ClientDemo.Home(HasCredential), _state.Batch, paused, "ready"); } }
        finally { _operations.Release(); }
        try { return await Query(_api.Home, home => WelvoroBatch.Overlay(home, _revoked || _contentDenied ? null : _state.Batch, paused, "ready")); }
        catch (ApiException error) when (error.MembershipDenied)
        { await _operations.WaitAsync(_stop.Token); try { return WelvoroBatch.Overlay(ClientDemo.Home(HasCredential), _state.Batch, paused, "ready"); } finally { _operations.Release(); } }
    }

    /// <summary>
    /// Destination must be null or one of three names. Every known target maps to the same connect
    /// query, and an unknown target throws.
    /// </summary>
    public Task<Uri> CreatePage(string target, string? destination = null)
    {
        if (destination is not null and not "current" and not "catalog" and not "shelf") throw Wire.Invalid();
        string query = target switch { "index" => "connect?connect=desktop", "member" or "workbench" or "playback" or "settings" => "connect?connect=desktop", _ => throw Wire.Invalid() };
        return Task.FromResult(new Uri(PrileTorApiClient.Product, query));
    }
    public Task<JsonElement> SettingsConsole(IReadOnlyDictionary<string, string> query) => Query((credential, ct) => _api.SettingsConsole(query, credential, ct), response => response);
    /// <summary>
    /// The epoch is captured before waiting, so a save queued under one identity is cancelled if
    /// the identity changes while it waits.
    /// </summary>
    public async Task<JsonElement> SaveFloatingSettings(JsonElement payload)
    {
        var identity = IdentityEpoch;
        await _settingsRequests.WaitAsync(_stop.Token);
        try
        {
            if (identity != IdentityEpoch) throw new OperationCanceledException();
            return await Query((credential, ct) => _api.SaveFloatingSettings(payload, credential, ct), response => response);
        }
        finally { _settingsRequests.Release(); }
    }

    /// <summary>
    /// Holds _operations only to snapshot the identity and, after the response, to project it. The
    /// network call itself runs without the gate. ReplaceScope cancels operations still queued on
    /// the older scope.
    /// </summary>
    private async Task<T> Query<T>(Func<string, CancellationToken, Task<JsonElement>> request, Func<JsonElement, T> project)
    {
        CancellationTokenSource? call = null;
        long identityGeneration;
        string sessionId;
        string? credential;
        try
        {
            CancellationToken ct;
            await _operations.WaitAsync(_stop.Token);
            try
            {
                if (_updateExitPending) throw new OperationCanceledException();
                ReplaceScope();
                call = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _scope.Token);
                ct = call.Token;
                identityGeneration = _identityGeneration;
                sessionId = _state!.SessionId;
                credential = _state.Credential;
                SyncState = "connecting";
                ChangeMayPronounce = false;
            }
            finally { _operations.Release(); }
            // The guard runs before the request, after it, and again under the gate before
            // projecting. A response for a session that has since changed is discarded as
            // cancellation.
            guard();
            var response = await request(credential!, ct);
            guard();
            await _operations.WaitAsync(_stop.Token);
            try
            {
                guard();
                var value = project(response);
                if (SyncState == "connecting") SyncState = "ready";
                return value;
            }
            finally { _operations.Release(); }
        }
        catch (OperationCanceledException) { SyncState = "blocked"; throw; }
        catch (Exception) when (call is { IsCancellationRequested: true }) { SyncState = "blocked"; throw new OperationCanceledException(call.Token); }
        catch (Exception) { SyncState = "blocked"; throw; }
        finally { call?.Dispose(); }
        void guard()
        {
            var token = call?.Token ?? CancellationToken.None;
            token.ThrowIfCancellationRequested();
            if (_updateExitPending || identityGeneration != _identityGeneration || _state?.SessionId != sessionId || _state.Credential != credential || RequiresExplicitLogin) throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Raises the progress sequence by one on both the session and the batch, for example from 7 to
    /// 8, and clears pending progress. The snapshot goes to the background cursor writer, and
    /// recent playback is left intact.
    /// </summary>
    private void MoveCursor(WelvoroBatch batch, int index, int count)
    {
        // Refuses to overflow the sequence at long.MaxValue.
        if (_state.ProgressSequence == long.MaxValue) throw Wire.Invalid();
        var sequence = _state.ProgressSequence + 1;
        _state = _state with { ProgressSequence = sequence, Batch = batch with { CurrentIndex = index, DisplayCount = count, ProgressSequence = sequence, PendingProgress = null } };
        _currentDisplay = _displays[index];
        _cursorWriter.Enqueue(_state);
    }


    /// <summary>
    /// Builds the display, id and path-title arrays from the batch items, or empty arrays when
    /// there is no batch.
    /// </summary>
    private static (WordDisplay[] Displays, string[] Ids, string[][] Paths) Prepare(DesktopSession state)
    {
        var items = state.Batch?.Items ?? Array.Empty<JsonElement>();
        return (items.Select(WelvoroWord.Display).ToArray(), items.Select(item => Wire.Text(item, "item_id")).ToArray(), items.Select(WelvoroWord.PathTitles).ToArray());
    }

    private void ApplyPrepared((WordDisplay[] Displays, string[] Ids, string[][] Paths) prepared)
    {
        (_displays, _itemIds, _pathTitles) = prepared;
        // The current display follows the batch's index, or shows not-connected when there is
        // none.
        _currentDisplay = _state?.Batch?.CurrentIndex is {} index ? _displays[index] : WordDisplay.NotConnected;
    }

    /// <summary>
    /// Cancels a position report when the identity changes. It then validates, prepares and saves
    /// on the thread pool, and only afterwards swaps the new state in. A cancelled commit leaves
    /// the in-memory state unchanged.
    /// </summary>
    private async Task Commit(DesktopSession candidate, CancellationToken cancellation = default)
    {
        _stop.Token.ThrowIfCancellationRequested();
        cancellation.ThrowIfCancellationRequested();
        var previous = _state;
        if (_state is not null
            && (_state.SessionId != candidate.SessionId
                || _state.Credential != candidate.Credential
                || _state.RequiresExplicitLogin != candidate.RequiresExplicitLogin))
            _reportCancellation?.Cancel();
        // The session's sequence is lifted to the batch's if the batch is ahead, so the counter
        // never goes backwards.
        candidate = candidate with
        {
            ProgressSequence = Math.Max(candidate.ProgressSequence, candidate.Batch?.ProgressSequence ?? 0)
        };
        var preparation = await Task.Run(() =>
        {
            candidate.Batch?.Validate();
            var prepared = Prepare(candidate);
            cancellation.ThrowIfCancellationRequested();
            _save(candidate);
            // If cancellation arrives during the save, the previous session is written back before
            // the commit is abandoned.
            if (cancellation.IsCancellationRequested && previous is not null) _save(previous);
            return prepared;
        });
        _stop.Token.ThrowIfCancellationRequested();
        cancellation.ThrowIfCancellationRequested();
        // History is cleared when the session, credential, pending credential, batch revision or
        // demo flag changes, or when the batch has no items.
        if (previous?.SessionId != candidate.SessionId
            || previous?.Credential != candidate.Credential
            || previous?.PendingCredential != candidate.PendingCredential
            || previous?.Batch?.Revision != candidate.Batch?.Revision
            || previous?.Batch?.IsLocalDemo != candidate.Batch?.IsLocalDemo
            || candidate.Batch is not { Items.Length: > 0 }) _recentPlayback.Clear();
        _state = candidate;
        ApplyPrepared(preparation);
    }

    internal Task WhenCursorSaved() => _cursorWriter.WhenIdle();

    /// <summary>
    /// Blocks new operations and cancels the current scope and any report. It then waits for the
    /// gate once to know the running operation has ended, and finally waits for the cursor writer
    /// to go idle.
    /// </summary>
    internal async Task PrepareUpdateExit(CancellationToken cancellation)
    {
        _updateExitPending = true;
        ReplaceScope(preserveRetry:true);
        _reportCancellation?.Cancel();
        await _operations.WaitAsync(cancellation);
        _operations.Release();
        await WhenCursorSaved().WaitAsync(cancellation);
    }

    internal void CancelUpdateExit() => _updateExitPending = false;

    /// <summary>
    /// Cancelling _stop ends every linked operation, and then the cursor writer and API client are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _scope.Cancel();
        _cursorWriter.Dispose();
        _api.Dispose();
    }
}
