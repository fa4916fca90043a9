/*
 * Runs the desktop learning client. It holds the persisted LocalState and connects a LearningFeed,
 * the floating windows, speech, quick text capture and update handling to the actions that come
 * from the windows, hotkeys and web pages. Every state change goes through Commit, which validates
 * the state, stops speech or playback when pausing or hiding, swaps State, saves preferences and
 * reapplies the window presentation. ApplyReliableChange and the exit flush share a one-permit
 * semaphore. Feed events enter through OnFeedChanged, which schedules retry recovery, detects a
 * forced sign-out and triggers auto pronunciation. Async learning work runs inside LearningAction,
 * which turns expected errors into notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.Native;
using WELVORO.Windows.QuickCapture;
using WELVORO.Windows.Services;
using WELVORO.Windows.UI;
using WELVORO.Windows.Updates;

namespace WELVORO.Windows.Runtime;

internal sealed class AppRuntime : IDisposable
{
    /// <summary>
    /// Persists LocalState in three ways: Save is synchronous and can throw, Enqueue queues a
    /// write, and SaveAsync is awaited. Failures of background writes come back through the
    /// callback given in the constructor.
    /// </summary>
    private readonly BackgroundPreferenceWriter _preferences;
    /// <summary>
    /// Wait used between recovery attempts; it can be injected, and by default it is Task.Delay
    /// with the recovery token.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _recoveryDelay;
    private readonly Action<Uri> _openWordLookup;
    /// <summary>
    /// One permit serializes ApplyReliableChange with PrepareExitCore, so the final exit save never
    /// runs while a reliable change is writing.
    /// </summary>
    private readonly SemaphoreSlim _settingsChanges = new(1, 1);
    private readonly FloatingWindowHost _windows;
    private readonly LearningFeed _feed;
    /// <summary>
    /// Drives automatic advance at Background priority; every Commit re-reads its interval from
    /// IntervalSeconds.
    /// </summary>
    private readonly DispatcherTimer _rotation = new(DispatcherPriority.Background);
    private readonly ISystemSpeechService _speech;
    /// <summary>
    /// Item id last seen by OnFeedChanged. It decides whether speech stops and whether auto
    /// pronunciation repeats, and sign-out clears it.
    /// </summary>
    private string? _spokenItemId;
    /// <summary>
    /// Set when hiding the floating window paused running playback, so showing the window again
    /// resumes it.
    /// </summary>
    private bool _resumePlaybackAfterFollowRestore;
    private bool _allWindowsHidden;
    /// <summary>
    /// Same as the follow flag but for hide-all: RestoreAllWindows unpauses only when hiding paused
    /// playback that was running.
    /// </summary>
    private bool _resumePlaybackAfterWindowRestore;
    private Func<ClientSettings, bool>? _configureHotKeys;
    /// <summary>
    /// Token source of the current automatic or manual move. StopPlaybackOperation cancels it, and
    /// each owner clears it only if it is still the same instance.
    /// </summary>
    private CancellationTokenSource? _playbackCancellation;
    /// <summary>
    /// Non-null while a RecoverLearning loop owns recovery, which blocks a second loop from
    /// starting.
    /// </summary>
    private CancellationTokenSource? _recoveryCancellation;
    private Task _initialization = Task.CompletedTask;
    private bool _manualNavigation;
    private bool _replayingRecent;
    /// <summary>
    /// Set once all three retry delays pass without recovery, so no new loop starts.
    /// CancelLearningRecovery resets it.
    /// </summary>
    private bool _recoveryExhausted;
    /// <summary>
    /// Asks for selection playback to start when recovery succeeds; any Commit that changes Paused
    /// or visibility drops the request.
    /// </summary>
    private bool _startPlaybackOnRecovery;
    /// <summary>
    /// Copy of _recoveryExhausted taken by BeginExit and restored by CancelUpdateExit, because
    /// BeginExit calls CancelLearningRecovery, which resets the live flag.
    /// </summary>
    private bool _updateRecoveryExhausted;
    private bool _disposed;
    /// <summary>
    /// True during a normal exit. It makes PrepareUpdateExit refuse and CancelUpdateExit do
    /// nothing.
    /// </summary>
    private bool _normalExitPending;
    private bool _exitPrepared;
    private bool _logoutInProgress;
    private QuickCaptureService? _quickCapture;
    private CancellationTokenSource? _collectionCancellation;
    /// <summary>
    /// Last learning failure message. LearningAction clears the visible notice only while that
    /// notice is still this message.
    /// </summary>
    private string? _learningFailure;
    /// <summary>
    /// Last notice sent; Report drops an identical repeat, and Report("") resets it so the next
    /// failure is shown again.
    /// </summary>
    private string? _lastNotice;

    public AppRuntime(
        SettingsStore store,
        LocalState state,
        LearningFeed? feed = null,
        ISystemSpeechService? speech = null,
        Action<LocalState>? savePreferences = null,
        Func<TimeSpan, CancellationToken, Task>? recoveryDelay = null,
        Action<Uri>? openWordLookup = null)
    {
        // The dispatcher is captured here so a failed background save, which may finish off the UI
        // thread, reports on the UI thread. It skips reporting once shutdown has begun or the
        // runtime is disposed.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _preferences = new BackgroundPreferenceWriter(savePreferences ?? store.Save, exception =>
        {
            if (!dispatcher.HasShutdownStarted)
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_disposed)
                    {
                        Report("本次窗口偏好已生效，但未能保存；请检查 State 的写入权限。");
                    }
                }));
            }
        });
        _recoveryDelay = recoveryDelay ?? ((duration, cancellation) => Task.Delay(duration, cancellation));
        _speech = speech ?? new PronunciationSpeechService();
        _openWordLookup = openWordLookup ?? OpenBrowser;
        _feed = feed ?? new LearningFeed();
        State = state;
        // A stored sign-out flag is passed to the feed before the Changed handler is attached.
        if (state.RequiresExplicitLogin)
        {
            _feed.RequireExplicitLogin();
        }
        _feed.Changed += OnFeedChanged;
        // Each tick makes at most one automatic move. It is skipped while paused, hidden, not
        // ready, busy or during manual navigation, and it gets its own token so
        // StopPlaybackOperation can cancel it.
        _rotation.Tick += async (_, _) =>
        {
            if (State.Paused || !State.FloatingWindowEnabled || _allWindowsHidden || !ContentReady || Busy || _manualNavigation)
            {
                return;
            }
            using var pending = new CancellationTokenSource();
            _playbackCancellation = pending;
            try
            {
                await LearningAction(() => _feed.Move(false, automatic: true, State.Settings.RandomOrder, pending.Token));
            }
            finally
            {
                // Clears the shared source only if no newer operation has replaced it during the
                // await.
                if (ReferenceEquals(_playbackCancellation, pending))
                {
                    _playbackCancellation = null;
                }
            }
        };
        // Maps the window buttons to runtime actions; the lookup task is discarded and reports its
        // own errors.
        _windows = new FloatingWindowHost(
            state,
            new PlaybackActions(
                () => OpenRequested?.Invoke(false),
                ShowPrevious,
                TogglePause,
                ShowNext,
                ToggleVisible,
                SpeakCurrent,
                () => _ = LookupCurrent()),
            Report);
        _windows.BottomLeftCornerEntered += ToggleAllWindows;
        // Fixed placement stores position plus expanded size, while follow placement stores only
        // position. If the commit fails to save, the window is moved back to its previous
        // placement.
        _windows.PlacementChanged += (position, isFixed, width, height) =>
        {
            var next = isFixed
                ? State with { FixedWindow = position, ExpandedWidth = width, ExpandedHeight = height }
                : State with { FollowWindow = position };
            if (!TryCommit(next))
            {
                _windows.RestorePlacement();
            }
        };
    }

    public LocalState State { get; private set; }
    public ClientUpdateCoordinator? Updates { get; private set; }
    public bool UpdateExitPending { get; private set; }
    /// <summary>
    /// False during update exit and while an explicit login is required (unless the feed is the
    /// local demo); otherwise it is the feed's own readiness.
    /// </summary>
    public bool ContentReady => !UpdateExitPending && (!State.RequiresExplicitLogin || _feed.IsLocalDemo) && _feed.ContentReady;
    public bool HasCredential => !State.RequiresExplicitLogin && _feed.HasCredential;
    public bool Busy => _feed.Busy;
    /// <summary>
    /// Shows "connecting" instead of the feed state while signed out outside the local demo.
    /// </summary>
    public string SyncState => State.RequiresExplicitLogin && !_feed.IsLocalDemo ? "connecting" : _feed.SyncState;
    public event Action? Changed;
    public event Action? SettingsChanged;
    public event Action<bool>? OpenRequested;
    public event Action<string>? Notice;
    public event Action<Uri>? PageRequested;
    public event Action? HomeReloadRequested;
    public event Action? QuitRequested;
    public event Action? QuickCaptureSettingsRequested;

    /// <summary>
    /// Order: quick capture, presentation, then timer. The initialization task is kept because
    /// EnableUpdates and CollectText await it.
    /// </summary>
    public void Start()
    {
        StartQuickCapture();
        ApplyPresentation();
        _rotation.Interval = TimeSpan.FromSeconds(State.Settings.IntervalSeconds);
        _rotation.Start();
        _initialization = InitializeLearning();
    }

    /// <summary>
    /// A stored sign-out without recovery permission keeps the feed signed out; otherwise the feed
    /// initializes with the current random-order setting.
    /// </summary>
    internal Task InitializeLearning()
        => State.RequiresExplicitLogin && !State.LoginRecoveryAllowed
            ? LearningAction(_feed.EnforceSignedOut)
            : LearningAction(() => _feed.Initialize(State.Settings.RandomOrder));

    /// <summary>
    /// Waits for initialization so the coordinator reads a settled identity epoch. Only the first
    /// call, and only before exit or disposal, creates Updates.
    /// </summary>
    public async Task EnableUpdates(Action exit)
    {
        await _initialization;
        if (_disposed || UpdateExitPending || Updates is not null)
        {
            return;
        }
        var installer = new ClientUpdateInstaller(PrepareUpdateExit, CancelUpdateExit, exit);
        Updates = new ClientUpdateCoordinator(
            ClientEnvironment.Version,
            () => _feed.IdentityEpoch,
            _feed.CheckClientUpdate,
            installer.Install,
            new ClientUpdateStateStore(Path.Combine(AppPaths.StateDirectory, "update-preferences.json")));
    }

    /// <summary>
    /// Update preparation is refused by throwing cancellation when a normal exit has already begun.
    /// </summary>
    private Task PrepareUpdateExit(CancellationToken cancellation)
        => _normalExitPending ? throw new OperationCanceledException() : PrepareExitCore(cancellation);

    /// <summary>
    /// Runs only once per exit attempt, keyed on UpdateExitPending. From here on Commit is a no-op
    /// and ContentReady is false.
    /// </summary>
    internal void BeginExit()
    {
        if (UpdateExitPending)
        {
            return;
        }
        UpdateExitPending = true;
        _collectionCancellation?.Cancel();
        _quickCapture?.Dispose();
        _quickCapture = null;
        _rotation.Stop();
        // Must come before CancelLearningRecovery, which resets the flag being copied.
        _updateRecoveryExhausted = _recoveryExhausted;
        CancelLearningRecovery();
        StopPlaybackOperation();
        _speech.Stop();
    }

    /// <summary>
    /// After activity stops and the feed prepares, the semaphore is taken so no reliable change is
    /// mid-save. The writer is drained and the current State saved, and cancellation is checked
    /// once more at the end.
    /// </summary>
    private async Task PrepareExitCore(CancellationToken cancellation)
    {
        BeginExit();
        await _feed.PrepareUpdateExit(cancellation);
        await _settingsChanges.WaitAsync(cancellation);
        try
        {
            await _preferences.WhenIdle().WaitAsync(cancellation);
            await _preferences.SaveAsync(State).WaitAsync(cancellation);
        }
        finally
        {
            _settingsChanges.Release();
        }
        Updates?.RefreshIdentity();
        cancellation.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Runs once; updatePrepared skips the core because the update path already flushed. On failure
    /// the exit flags are reset and CancelUpdateExit restarts background work, and the writer is
    /// disposed only after success.
    /// </summary>
    public async Task PrepareForExit(bool updatePrepared = false)
    {
        if (_exitPrepared)
        {
            return;
        }
        _normalExitPending = true;
        try
        {
            if (!updatePrepared)
            {
                await PrepareExitCore(CancellationToken.None);
            }
        }
        catch
        {
            _normalExitPending = false;
            CancelUpdateExit();
            throw;
        }
        _exitPrepared = true;
        await _preferences.DisposeAsync();
    }

    /// <summary>
    /// Undoes BeginExit when an update is abandoned. It restores the recovery-exhausted flag and
    /// restarts the timer, recovery and capture, and does nothing during a normal exit or after
    /// disposal.
    /// </summary>
    private void CancelUpdateExit()
    {
        if (_normalExitPending || _disposed)
        {
            return;
        }
        _feed.CancelUpdateExit();
        UpdateExitPending = false;
        _recoveryExhausted = _updateRecoveryExhausted;
        if (!_disposed)
        {
            _rotation.Start();
            ScheduleLearningRecovery();
            StartQuickCapture();
        }
    }

    /// <summary>
    /// The service is created once and recreated only after BeginExit disposed it; each call
    /// reapplies the current shake sensitivity.
    /// </summary>
    private void StartQuickCapture()
    {
        if (_quickCapture is null)
        {
            _quickCapture = new QuickCaptureService(
                Dispatcher.CurrentDispatcher,
                CollectText,
                () => { ReadSettingsForWeb(); QuickCaptureSettingsRequested?.Invoke(); },
                () => OpenCapturePage(new Uri(ClientEnvironment.Product, "welvoro-collect.html#membership")),
                Report,
                sensitivity: State.Settings.EffectiveShakeSensitivity);
        }
        _quickCapture.Apply(State.Settings.EffectiveShakeSensitivity);
    }

    private static void OpenCapturePage(Uri page)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            AppDialog.Show("暂未打开网页，请重试。", "如影随形背单词", null, "知道了", null);
        }
    }

    /// <summary>
    /// Quick-capture callback, async void, so every error is handled here. A new capture cancels
    /// the previous one. After initialization and a credential check, the item is created at most
    /// once and its page opened, and an error offers a retry dialog. The loop stops on disposal,
    /// update exit, cancellation or a change of identity epoch.
    /// </summary>
    private async void CollectText(string text, DateTimeOffset time)
    {
        if (_disposed || UpdateExitPending)
        {
            return;
        }
        _collectionCancellation?.Cancel();
        using var pending = new CancellationTokenSource();
        _collectionCancellation = pending;
        try
        {
            await _initialization.WaitAsync(pending.Token);
            if (!HasCredential)
            {
                Report("请先连接客户端账号，再加入收集本。");
                return;
            }
            TextCapture capture;

            try
            {
                // The capture is stamped with the current identity epoch, so a capture made under
                // one account is never sent or opened after switching accounts.
                capture = new TextCapture(text, time, _feed.IdentityEpoch);
            }
            catch (JsonException error)
            {
                Report(error.Message);
                return;
            }

            string? itemId = null;
            while (!_disposed && !UpdateExitPending && !pending.IsCancellationRequested
                && capture.Epoch == _feed.IdentityEpoch)
            {
                try
                {
                    // Once an item id exists, a retry skips creation and only reopens the page.
                    itemId ??= await _feed.CollectText(capture, pending.Token);
                    if (capture.Epoch != _feed.IdentityEpoch || pending.IsCancellationRequested)
                    {
                        return;
                    }
                    using var open = System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(
                            new Uri(PrileTorApiClient.Product, itemId).AbsoluteUri)
                        { UseShellExecute = true });
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception error) when (IsExpectedError(error) || error is System.ComponentModel.Win32Exception)
                {
                    if (capture.Epoch != _feed.IdentityEpoch || pending.IsCancellationRequested)
                    {
                        return;
                    }
                    // Declining the dialog ends the loop; the text differs by whether the item was
                    // already created.
                    if (!AppDialog.Show(
                            itemId is null
                            ? "暂未确认收集成功，请检查网络和登录状态。重试不会重复创建条目。"
                            : "已收集，暂未打开网页；重试只打开网页，不重复创建条目。",
                            "如影随形背单词",
                            null,
                            "重试",
                            "取消"))
                    {
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (JsonException)
        {
            Report("选中文字为空、过长或包含不支持的字符，请重新选择。");
            return;
        }
        finally
        {
            // Clears the field only if this call still owns it; a newer capture may have installed
            // its own source.
            if (ReferenceEquals(_collectionCancellation, pending))
            {
                _collectionCancellation = null;
            }
        }
    }

    /// <summary>
    /// Reveals the windows first, then acts only when content is ready and synced. It pauses for
    /// displays that prefer manual advance and otherwise resumes the feed; the follow-restore flag
    /// is cleared because the state is now set directly.
    /// </summary>
    public async Task ActivateFromWeb()
        => await LearningAction(async () =>
            {
                RevealLearningWindowsFromWeb();
                await _initialization;
                if (_disposed || !ContentReady || SyncState != "ready")
                {
                    return;
                }
                var shouldPause = _feed.Display.PrefersManualAdvance;
                Commit(State with { Paused = shouldPause, FloatingWindowEnabled = true });
                _resumePlaybackAfterFollowRestore = false;
                if (!shouldPause)
                {
                    await _feed.Resume();
                }
            });

    /// <summary>
    /// The previous failure is captured so that only a new failure triggers a home reload. Listed
    /// exceptions are swallowed, with isolation failures reported. Example: a fresh ApiException
    /// with status 401 after the call leads to HomeReloadRequested.
    /// </summary>
    public async Task SyncPosition(string requestId)
    {
        var previousFailure = _feed.LastFailure;
        try
        {
            await _feed.SyncPosition(requestId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or OperationCanceledException or System.Security.Cryptography.CryptographicException)
        {
            if (!_disposed && _feed.LastFailure is LearningIsolationException isolation)
            {
                Report(isolation.Message);
            }
        }
        finally
        {
            if (!_disposed && !ReferenceEquals(previousFailure, _feed.LastFailure)
                && _feed.LastFailure is ApiException { Status: 401 or 403 }
                    or LearningIsolationException)
            {
                HomeReloadRequested?.Invoke();
            }
        }
    }

    /// <summary>
    /// Stores the registration callback and immediately applies the current shortcuts.
    /// </summary>
    public void AttachHotKeys(Func<ClientSettings, bool> configure)
    {
        _configureHotKeys = configure;
        configure(State.Settings);
    }

    public ClientSettings ReadSettingsForWeb() => State.Settings;

    /// <summary>
    /// Validation throws before the semaphore is taken. The transaction flag makes IO and access
    /// failures surface as ClientSettingsSaveException.
    /// </summary>
    public Task ApplySettings(ClientSettings settings)
    {
        settings.Validate();
        return ApplyReliableChange(state => state with { Settings = settings }, settingsTransaction: true);
    }

    public void SetPaused(bool value) => Commit(State with { Paused = value });

    public void SetVisible(bool value) => Commit(State with { FloatingWindowEnabled = value });

    /// <summary>
    /// TryChange turns save failures into notices instead of exceptions for button and hotkey
    /// paths.
    /// </summary>
    public void ToggleVisible() => TryChange(ToggleFloatingWindow);

    public void ToggleFollow()
        => TryCommit(State with { Settings = State.Settings with { FollowCursor = !State.Settings.FollowCursor } });

    public void TogglePause() => TryCommit(State with { Paused = !State.Paused });

    public void ToggleAllWindows() => TryChange(ToggleAllWindowsVisibility);

    /// <summary>
    /// Unlike TogglePause, a failing commit propagates to the web caller.
    /// </summary>
    public void TogglePauseFromWeb() => Commit(State with { Paused = !State.Paused });

    /// <summary>
    /// Fire-and-forget; LearningAction turns errors into notices.
    /// </summary>
    public void ShowPrevious() { if (ContentReady) _ = LearningAction(ShowPreviousFromWeb); }

    public void ShowNext() { if (ContentReady) _ = LearningAction(ShowNextFromWeb); }

    public Task ShowPreviousFromWeb() => ManualMove(true);

    public Task ShowNextFromWeb() => ManualMove(false);

    /// <summary>
    /// Returns an empty history payload while content is not ready.
    /// </summary>
    public object RecentPlayback()
        => ContentReady ? _feed.RecentPlayback() : new RecentPlaybackHistory().Payload;

    /// <summary>
    /// Throws so the web caller sees the rejection. _replayingRecent makes OnFeedChanged ignore the
    /// last spoken id, so the replayed word is pronounced even when it is the current one.
    /// </summary>
    public async Task ReplayRecentWord(string itemId)
    {
        if (_disposed || _manualNavigation || !ContentReady || (!HasCredential && !_feed.IsLocalDemo))
        {
            throw new InvalidOperationException("当前无法回放该单词。");
        }
        _replayingRecent = true;
        try
        {
            await ManualNavigate(cancellation => _feed.ReplayRecentWord(itemId, cancellation));
        }
        finally
        {
            _replayingRecent = false;
        }
    }

    private Task ManualMove(bool previous)
        => ManualNavigate(cancellation => _feed.Move(previous, false, false, cancellation));

    /// <summary>
    /// Allows one manual navigation at a time. It cancels any automatic move and installs its own
    /// token; the timer skips while the flag is set.
    /// </summary>
    private async Task ManualNavigate(Func<CancellationToken, Task> navigate)
    {
        if (_manualNavigation || !ContentReady)
        {
            return;
        }
        StopPlaybackOperation();
        using var pending = new CancellationTokenSource();
        _playbackCancellation = pending;
        _manualNavigation = true;
        try
        {
            await navigate(pending.Token);
        }
        finally
        {
            _manualNavigation = false;
            if (ReferenceEquals(_playbackCancellation, pending))
            {
                _playbackCancellation = null;
            }
        }
    }

    /// <summary>
    /// Recovery and playback are canceled first so neither races the refresh.
    /// </summary>
    public Task SyncNow(bool selectionChanged = false)
    {
        CancelLearningRecovery();
        StopPlaybackOperation();
        return _feed.Refresh(State.Settings.RandomOrder, selectionChanged);
    }

    public async Task<JsonNode> Home()
        => await _feed.Home(State.Paused);

    /// <summary>
    /// Throws while an explicit login is required.
    /// </summary>
    public async Task<JsonElement> SettingsConsole(IReadOnlyDictionary<string, string> query)
        => !State.RequiresExplicitLogin
            ? await _feed.SettingsConsole(query)
            : throw new InvalidOperationException("请先登录 PrileTor。");

    public JsonElement FloatingSettings => FloatingSettingsPatch.Payload(State);

    /// <summary>
    /// The floating window counts as visible only when it is enabled and hide-all is off.
    /// </summary>
    public JsonElement WindowVisibilityState()
        => JsonSerializer.SerializeToElement(new
        {
            version = 1,
            windowVisible = State.FloatingWindowEnabled && !_allWindowsHidden,
            allWindowsVisible = !_allWindowsHidden,
        });

    /// <summary>
    /// For "all", it toggles only on a mismatch (visible equal to hidden). For others, showing
    /// first lifts hide-all and then enables the window if needed; hiding only disables the window.
    /// Example: enabled and hidden with visible true restores all, then skips the toggle because
    /// the window is already enabled.
    /// </summary>
    public void SetWindowVisibility(string target, bool visible)
    {
        if (target == "all")
        {
            if (visible == _allWindowsHidden)
            {
                ToggleAllWindowsVisibility();
            }
        }
        else if (visible != (State.FloatingWindowEnabled && !_allWindowsHidden))
        {
            if (visible && _allWindowsHidden)
            {
                RestoreAllWindows();
            }
            if (visible != State.FloatingWindowEnabled)
            {
                ToggleFloatingWindow();
            }
        }
    }

    /// <summary>
    /// Word and meaning are empty when not ready; meaning is a fixed label rather than the real
    /// definition.
    /// </summary>
    public JsonElement PlaybackState()
        => JsonSerializer.SerializeToElement(new
        {
            version = 1,
            paused = State.Paused,
            windowVisible = State.FloatingWindowEnabled && !_allWindowsHidden,
            ready = ContentReady,
            word = ContentReady ? _feed.Display.Word : string.Empty,
            meaning = ContentReady ? "当前学习" : string.Empty,
        });

    /// <summary>
    /// Library id is reported even when not ready; item, word and path titles are blanked then.
    /// </summary>
    public JsonElement WELVOROPathTitles()
    {
        var library = _feed.CurrentLibraryId;
        var itemId = ContentReady ? _feed.CurrentItemId : null;
        var word = ContentReady ? _feed.Display.Word : string.Empty;
        IReadOnlyList<string> titles = ContentReady ? _feed.CurrentPathTitles : Array.Empty<string>();
        return JsonSerializer.SerializeToElement(new
        {
            version = 1,
            currentLibraryId = library,
            currentItemId = itemId,
            currentWord = word,
            pathTitles = titles,
        });
    }

    /// <summary>
    /// Reuses the PlaybackState JSON text and pairs it with the item id and path titles under the
    /// same readiness rule.
    /// </summary>
    internal (string StateJson, string? ItemId, IReadOnlyList<string> PathTitles) PlaybackPresentation()
    {
        var state = PlaybackState().GetRawText();
        var itemId = ContentReady ? _feed.CurrentItemId : null;
        IReadOnlyList<string> titles = ContentReady ? _feed.CurrentPathTitles : Array.Empty<string>();
        return (state, itemId, titles);
    }

    public Task ApplyFloatingSettings(JsonElement payload) => ApplyReliableChange(
        state => FloatingSettingsPatch.Apply(payload, state));

    public Task<JsonElement> SaveFloatingSettings()
        => !State.RequiresExplicitLogin ? _feed.SaveFloatingSettings(FloatingSettings)
           : Task.FromException<JsonElement>(new InvalidOperationException("请先登录 PrileTor。"));

    public void OpenExternal(Uri target)
    {
        if (!_disposed)
        {
            PageRequested?.Invoke(target);
        }
    }

    /// <summary>
    /// Returns quietly during update exit and rejects a concurrent logout. Local sign-out happens
    /// before the server call, so content stops even if revocation fails. Expected errors are
    /// wrapped with whether the local flag was saved, and an empty notice is sent when revocation
    /// is confirmed.
    /// </summary>
    public async Task Logout()
    {
        if (UpdateExitPending)
        {
            return;
        }
        if (_logoutInProgress)
        {
            throw new InvalidOperationException("正在退出登录，请稍候。");
        }
        _logoutInProgress = true;
        CancelLearningRecovery();
        StopPlaybackOperation();
        try
        {
            var settingsSaved = EnterSignedOutState();
            bool serverSessionRevoked;
            try
            {
                serverSessionRevoked = await _feed.Logout();
            }
            catch (Exception error) when (IsExpectedError(error))
            {
                throw new ClientLogoutSaveException(settingsSaved, error);
            }
            Report(serverSessionRevoked ? "" : "本机已退出；服务器会话撤销暂未确认。");
        }
        finally
        {
            _logoutInProgress = false;
        }
    }

    /// <summary>
    /// Fire-and-forget; expected failures become notices rather than unobserved exceptions.
    /// </summary>
    public void LogoutFromNative() => _ = LogoutFromNativeAsync();

    private async Task LogoutFromNativeAsync()
    {
        try
        {
            await Logout();
        }
        catch (Exception error) when (IsExpectedError(error))
        {
            if (!_disposed)
            {
                Report(ErrorMessage(error));
            }
        }
    }

    /// <summary>
    /// Skipped while busy. The finally clears the login requirement only if the feed now holds a
    /// credential, and the window opens only if no exception escaped.
    /// </summary>
    public void LoginDevelopment()
    {
        CancelLearningRecovery();
        StopPlaybackOperation();
        if (!Busy)
        {
            _ = LearningAction(async () =>
            {
                try
                {
                    await _feed.LoginLocalDevelopment(State.Settings.RandomOrder);
                }
                finally
                {
                    ClearExplicitLoginRequirementIfAuthenticated();
                }
                if (!_disposed)
                {
                    OpenRequested?.Invoke(false);
                }
            });
        }
    }

    public void RefreshLearning()
    {
        if (!Busy)
        {
            _ = LearningAction(async () =>
            {
                await SyncNow();
                if (!_disposed)
                {
                    OpenRequested?.Invoke(false);
                }
            });
        }
    }

    /// <summary>
    /// Throws when not ready. The finally checks the real State, because Commit can throw after
    /// swapping it, and clears the follow-restore flag only if the window ended visible and
    /// unpaused.
    /// </summary>
    public async Task ContinueLearning()
    {
        if (!ContentReady)
        {
            throw new InvalidOperationException("请先登录并选择学习范围。");
        }
        try
        {
            Commit(State with { Paused = false, FloatingWindowEnabled = true });
        }
        finally
        {
            if (State.FloatingWindowEnabled && !State.Paused)
            {
                _resumePlaybackAfterFollowRestore = false;
            }
        }
        await _feed.Resume();
    }

    /// <summary>
    /// The connect page gets a fresh request id in a query that replaces any existing one. Disposal
    /// is checked after the await because the page request can outlive the runtime.
    /// </summary>
    public async Task OpenPage(string target, string? destination = null)
    {
        var url = await _feed.CreatePage(target, destination);
        if (_disposed)
        {
            return;
        }
        if (url.AbsolutePath == "/c/connect")
        {
            var requestId = Guid.NewGuid().ToString("D");
            url = new UriBuilder(url) { Query = "connect=desktop&position_request_id=" + requestId }.Uri;
        }
        if (!_disposed)
        {
            PageRequested?.Invoke(url);
        }
    }

    /// <summary>
    /// Cancels recovery and playback, then saves the recovery permission synchronously before
    /// authenticating. The finally may clear the login requirement; if content is then ready it
    /// syncs the requested position and continues learning.
    /// </summary>
    public Task Authenticate(string code, string? positionRequestId = null)
        => LearningAction(async () =>
        {
            CancelLearningRecovery();
            StopPlaybackOperation();
            Commit(State with { LoginRecoveryAllowed = true }, reliable: true);
            try
            {
                await _feed.Authenticate(code, State.Settings.RandomOrder);
            }
            finally
            {
                ClearExplicitLoginRequirementIfAuthenticated();
            }
            if (ContentReady && SyncState == "ready")
            {
                if (positionRequestId is not null)
                {
                    await _feed.SyncPosition(positionRequestId);
                }
                await ContinueLearning();
            }
        });

    /// <summary>
    /// Throws when signed out. On a transient failure the feed can retry, it asks recovery to start
    /// playback later and rethrows so LearningAction still reports it.
    /// </summary>
    public Task StartLatestSelection()
        => LearningAction(async () =>
        {
            RevealLearningWindowsFromWeb();
            if (State.RequiresExplicitLogin)
            {
                throw new InvalidOperationException("请先登录 PrileTor，再启动如影随形背单词。");
            }
            try
            {
                await SyncNow(selectionChanged: true);
            }
            catch (Exception error) when (ApiException.IsTransient(error) && _feed.CanRetryLearning)
            {
                _startPlaybackOnRecovery = true;
                throw;
            }
            await StartSelectionPlayback();
        });

    /// <summary>
    /// Does nothing unless ready and synced. It shows the window, paused if the display prefers
    /// manual advance, and otherwise resumes the feed.
    /// </summary>
    private Task StartSelectionPlayback()
    {
        if (!ContentReady || SyncState != "ready")
        {
            return Task.CompletedTask;
        }
        var shouldPause = _feed.Display.PrefersManualAdvance;
        Commit(State with { Paused = shouldPause, FloatingWindowEnabled = true });
        return shouldPause ? Task.CompletedTask : _feed.Resume();
    }

    public void RequestQuit()
    {
        if (!_disposed)
        {
            QuitRequested?.Invoke();
        }
    }

    /// <summary>
    /// Skips a message equal to the last one; an empty message clears the notice.
    /// </summary>
    public void Report(string message)
    {
        if (_lastNotice == message)
        {
            return;
        }
        _lastNotice = message;
        Notice?.Invoke(message);
    }

    /// <summary>
    /// Reports only when content is ready and the speech service declines the display.
    /// </summary>
    public void SpeakCurrent()
    {
        if (ContentReady && !_speech.Speak(_feed.Display))
        {
            Report("当前内容没有可用发音。");
        }
    }

    /// <summary>
    /// Does nothing when disposed, exiting, not ready, or when no lookup URL exists for the word.
    /// The browser launch runs on a worker thread.
    /// </summary>
    public async Task LookupCurrent()
    {
        if (_disposed || UpdateExitPending || !ContentReady
            || ClientEnvironment.WordLookupUrl(CurrentDisplay.Word) is not { } url)
        {
            return;
        }
        try
        {
            await Task.Run(() => _openWordLookup(url));
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The caller remains valid when the OS has no usable default browser.
            if (!_disposed && !UpdateExitPending)
            {
                Report("未能打开浏览器，请重试。");
            }
        }
    }

    /// <summary>
    /// Hiding always pauses, since the Paused expression is true either way, and remembers whether
    /// playback was running; showing unpauses only if it was. Example: playing (Paused false), then
    /// hide gives Paused true and flag true, then show gives Paused = !true &amp;&amp; true =
    /// false. The finally blocks use the actual State.
    /// </summary>
    public void ToggleFloatingWindow()
    {
        if (State.FloatingWindowEnabled)
        {
            var resumeAfterRestore = !State.Paused;
            try
            {
                Commit(State with
                {
                    FloatingWindowEnabled = false,
                    Paused = State.Paused || resumeAfterRestore,
                });
            }
            finally
            {
                if (!State.FloatingWindowEnabled)
                {
                    _resumePlaybackAfterFollowRestore = resumeAfterRestore;
                }
            }
        }
        else
        {
            var resumePlayback = _resumePlaybackAfterFollowRestore;
            try
            {
                Commit(State with
                {
                    FloatingWindowEnabled = true,
                    Paused = !resumePlayback && State.Paused,
                });
            }
            finally
            {
                if (State.FloatingWindowEnabled)
                {
                    _resumePlaybackAfterFollowRestore = false;
                }
            }
        }
    }

    /// <summary>
    /// Switches between hidden and restored based on _allWindowsHidden alone.
    /// </summary>
    public void ToggleAllWindowsVisibility()
    {
        if (_allWindowsHidden)
        {
            RestoreAllWindows();
        }
        else
        {
            HideAllWindows();
        }
    }

    /// <summary>
    /// Turns save and window-update failures from the settings request into notices.
    /// </summary>
    public void OpenSettings()
    {
        try { OpenSettingsFromWeb(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Report("客户端设置无法保存，请检查 EXE 同目录 State 的写入权限。");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report("设置已保存，但浮窗暂时无法更新。");
        }
    }

    /// <summary>
    /// Reads the settings first so a read failure throws before the open event fires.
    /// </summary>
    public void OpenSettingsFromWeb()
    {
        _ = ReadSettingsForWeb();
        OpenRequested?.Invoke(true);
    }

    /// <summary>
    /// IO or access failures report and return false so callers can roll back. A Win32 failure
    /// counts as success because Commit swaps State before it updates the windows.
    /// </summary>
    private bool TryCommit(LocalState candidate)
    {
        try
        {
            Commit(candidate);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Report("本机设置保存失败，已保留原设置。");
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report("设置已保存，但浮窗暂时无法更新。");
            return true;
        }
    }

    /// <summary>
    /// Same error policy as TryCommit, for actions that commit internally.
    /// </summary>
    private bool TryChange(Action change)
    {
        try
        {
            change();
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Report("本机设置保存失败，已保留原设置。");
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report("设置已保存，但浮窗暂时无法更新。");
            return true;
        }
    }

    /// <summary>
    /// Computes the change once, returning if nothing differs, and registers changed hotkeys first,
    /// where failure aborts. The loop reapplies the change to the latest State, awaits the save,
    /// and repeats while State moved during the save, so the committed snapshot is the one saved.
    /// Any failure re-registers hotkeys from the current settings.
    /// </summary>
    private async Task ApplyReliableChange(Func<LocalState, LocalState> change, bool settingsTransaction = false)
    {
        await _settingsChanges.WaitAsync();
        var original = State;
        var identity = _feed.IdentityEpoch;
        var shortcutsChanged = false;
        try
        {
            if (_disposed || UpdateExitPending)
            {
                throw new OperationCanceledException();
            }
            var initial = change(original);
            if (initial == original)
            {
                return;
            }
            shortcutsChanged = ShortcutsChanged(original.Settings, initial.Settings);
            if (shortcutsChanged && _configureHotKeys is not null && !_configureHotKeys(initial.Settings))
            {
                throw new HotKeyRegistrationException();
            }

            LocalState before;
            LocalState candidate;
            do
            {
                before = State;
                candidate = change(before);
                await _preferences.SaveAsync(candidate);
                if (_disposed || UpdateExitPending || State.RequiresExplicitLogin != original.RequiresExplicitLogin)
                {
                    throw new OperationCanceledException();
                }
                // A different signed-in account replaces the complete local settings/window snapshot.
                if (identity != _feed.IdentityEpoch)
                {
                    await SaveCurrentPreferences();
                    throw new OperationCanceledException();
                }
                // Settings changed through another path while saving: the newest state is saved
                // and this change is abandoned.
                if (State.Settings != original.Settings)
                {
                    await SaveCurrentPreferences();
                    throw new OperationCanceledException();
                }
            } while (State != before);
            Commit(candidate, alreadySaved: true);
        }
        catch (Exception error)
        {
            if (shortcutsChanged && _configureHotKeys is not null)
            {
                _configureHotKeys(State.Settings);
            }
            if (settingsTransaction && error is IOException or UnauthorizedAccessException)
            {
                throw new ClientSettingsSaveException(error);
            }
            throw;
        }
        finally { _settingsChanges.Release(); }
    }

    /// <summary>
    /// Saves repeatedly until one save completes with State unchanged, so the last write matches
    /// memory; it stops on disposal or update exit.
    /// </summary>
    private async Task SaveCurrentPreferences()
    {
        while (!_disposed && !UpdateExitPending)
        {
            var latest = State;
            await _preferences.SaveAsync(latest);
            if (State == latest)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Ignored during update exit, and validation throws before anything changes. A reliable commit
    /// saves synchronously before the swap, so a save failure leaves State untouched; otherwise the
    /// write is queued after the swap. Presentation, interval and shake sensitivity are reapplied
    /// even when State is unchanged.
    /// </summary>
    private void Commit(LocalState candidate, bool notify = true, bool reliable = false, bool alreadySaved = false)
    {
        if (UpdateExitPending)
        {
            return;
        }
        candidate.Settings.Validate();
        FloatingSettingsPatch.ValidateFont(candidate.FontFamily);
        var changedFloatingSettings = State.Settings != candidate.Settings;
        if (State != candidate)
        {
            if (!alreadySaved && reliable)
            {
                _preferences.Save(candidate);
            }
            // A user-visible play or visibility change overrides a pending recovery playback
            // request.
            if (State.Paused != candidate.Paused || State.FloatingWindowEnabled != candidate.FloatingWindowEnabled)
            {
                _startPlaybackOnRecovery = false;
            }
            if ((State.Settings.AutoPlayPronunciation && !candidate.Settings.AutoPlayPronunciation)
                || (!State.Paused && candidate.Paused)
                || (State.FloatingWindowEnabled && !candidate.FloatingWindowEnabled))
            {
                _speech.Stop();
            }
            if ((!State.Paused && candidate.Paused)
                || (State.FloatingWindowEnabled && !candidate.FloatingWindowEnabled))
            {
                StopPlaybackOperation();
            }
            State = candidate;
            if (!alreadySaved && !reliable)
            {
                _preferences.Enqueue(candidate);
            }
        }
        ApplyPresentation();
        _rotation.Interval = TimeSpan.FromSeconds(State.Settings.IntervalSeconds);
        _quickCapture?.Apply(State.Settings.EffectiveShakeSensitivity);
        // notify false is used by hide and restore, which raise Changed themselves after updating
        // _allWindowsHidden.
        if (notify)
        {
            Changed?.Invoke();
            if (changedFloatingSettings)
            {
                SettingsChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Pauses without notification and records whether playback was running, so RestoreAllWindows
    /// can resume it.
    /// </summary>
    private void HideAllWindows()
    {
        StopPlaybackOperation();
        _speech.Stop();
        var resumeAfterRestore = !State.Paused;
        if (resumeAfterRestore)
        {
            Commit(State with { Paused = true }, notify: false);
        }
        _resumePlaybackAfterWindowRestore = resumeAfterRestore;
        _allWindowsHidden = true;
        _windows.SetTemporarilyHidden(true);
        Changed?.Invoke();
    }

    /// <summary>
    /// Lifts hide-all first, then enables the floating window, so web-triggered actions are always
    /// visible.
    /// </summary>
    private void RevealLearningWindowsFromWeb()
    {
        if (_allWindowsHidden)
        {
            RestoreAllWindows();
        }
        Commit(State with { FloatingWindowEnabled = true });
    }

    /// <summary>
    /// Unpauses only if hiding paused running playback; the flags are reset before the windows
    /// reappear and Changed fires.
    /// </summary>
    private void RestoreAllWindows()
    {
        if (_resumePlaybackAfterWindowRestore)
        {
            Commit(State with { Paused = false }, notify: false);
        }
        _allWindowsHidden = false;
        _resumePlaybackAfterWindowRestore = false;
        _windows.SetTemporarilyHidden(false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Only these three shortcuts require re-registering hotkeys.
    /// </summary>
    private static bool ShortcutsChanged(ClientSettings left, ClientSettings right)
        => left.FollowToggleShortcut != right.FollowToggleShortcut
            || left.HideAllShortcut != right.HideAllShortcut
            || left.HideFollowShortcut != right.HideFollowShortcut;

    /// <summary>
    /// Signed-out placeholder unless the feed is the local demo.
    /// </summary>
    private WordDisplay CurrentDisplay => State.RequiresExplicitLogin && !_feed.IsLocalDemo
        ? WordDisplay.SignedOut
        : _feed.Display;

    /// <summary>
    /// The third argument combines readiness with not busy; the fourth is readiness alone.
    /// </summary>
    private void ApplyPresentation()
    {
        _windows.Apply(State, CurrentDisplay, ContentReady && !Busy, ContentReady);
    }

    /// <summary>
    /// Assigns State directly instead of calling Commit, so sign-out still applies during update
    /// exit and skips validation. The flag is saved synchronously and the result returned for the
    /// logout error, and the home page reloads only if the user was signed in before.
    /// </summary>
    private bool EnterSignedOutState()
    {
        CancelLearningRecovery();
        StopPlaybackOperation();
        var wasSignedIn = !State.RequiresExplicitLogin;
        _resumePlaybackAfterFollowRestore = false;
        _resumePlaybackAfterWindowRestore = false;
        State = State with
        {
            RequiresExplicitLogin = true,
            LoginRecoveryAllowed = false,
            Paused = true,
        };
        _feed.RequireExplicitLogin();
        _speech.Stop();
        _spokenItemId = null;
        var persisted = true;
        try
        {
            _preferences.Save(State);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            persisted = false;
            Report("本机已停止显示账号内容，但设置中的退出标记未能保存。");
        }
        try
        {
            ApplyPresentation();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report("本机已停止播放，但浮窗暂时无法更新。");
        }
        Changed?.Invoke();
        if (wasSignedIn)
        {
            HomeReloadRequested?.Invoke();
        }
        return persisted;
    }

    /// <summary>
    /// Refreshes the update identity even during update exit, then stops. Otherwise it schedules
    /// recovery, reports isolation and switches to sign-out when the feed demands it. Pronunciation
    /// is decided before _spokenItemId changes and spoken after the presentation updates.
    /// </summary>
    private void OnFeedChanged()
    {
        if (_disposed)
        {
            return;
        }
        Updates?.RefreshIdentity();
        if (UpdateExitPending)
        {
            return;
        }
        ScheduleLearningRecovery();
        if (_feed.LastFailure is LearningIsolationException isolation)
        {
            Report(isolation.Message);
        }
        if (_feed.RequiresExplicitLogin && !State.RequiresExplicitLogin)
        {
            EnterSignedOutState();
            return;
        }
        var display = CurrentDisplay;
        // During a replay the last spoken id is passed as null so the same item can be pronounced
        // again.
        var shouldPronounce = _feed.ChangeMayPronounce
            && (!State.Paused || _manualNavigation)
            && State.FloatingWindowEnabled && !_allWindowsHidden && ContentReady
            && display.ShouldAutoPronounce(_replayingRecent ? null : _spokenItemId, _feed.CurrentItemId, State.Settings.AutoPlayPronunciation);
        if (_spokenItemId != _feed.CurrentItemId || !ContentReady)
        {
            _speech.Stop();
        }
        _spokenItemId = ContentReady ? _feed.CurrentItemId : null;
        try
        {
            ApplyPresentation();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report("学习状态已保留，但浮窗暂时无法更新。");
        }
        catch (Exception error) when (error is JsonException or RegexMatchTimeoutException)
        {
            Report("当前内容无法显示。");
        }
        if (shouldPronounce)
        {
            _speech.Speak(display);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Only cancels; the owner of the source clears the field.
    /// </summary>
    private void StopPlaybackOperation() => _playbackCancellation?.Cancel();

    /// <summary>
    /// Also resets the exhausted flag and the pending playback request, so a later failure starts a
    /// fresh three-step loop.
    /// </summary>
    private void CancelLearningRecovery()
    {
        _recoveryCancellation?.Cancel();
        _recoveryCancellation = null;
        _recoveryExhausted = false;
        _startPlaybackOnRecovery = false;
    }

    /// <summary>
    /// When retrying is impossible, a running loop counts as recovered only if the feed is signed
    /// in, failure-free and ready. It is then canceled, and selection playback starts if requested
    /// with windows shown, followed by a home reload. Otherwise a loop starts unless one runs,
    /// recovery is exhausted or the runtime is disposed.
    /// </summary>
    private void ScheduleLearningRecovery()
    {
        var cannotRetry = !_feed.CanRetryLearning
            || (State.RequiresExplicitLogin && !_feed.HasPendingAuthentication);
        if (cannotRetry)
        {
            var previousRecovery = _recoveryCancellation;
            var recovered = previousRecovery is not null
                && !previousRecovery.IsCancellationRequested
                && !State.RequiresExplicitLogin
                && !_feed.CanRetryLearning
                && _feed.LastFailure is null
                && _feed.SyncState == "ready";
            var startPlayback = recovered && _startPlaybackOnRecovery && !_allWindowsHidden;
            CancelLearningRecovery();
            if (startPlayback)
            {
                _ = LearningAction(StartSelectionPlayback);
            }
            if (recovered)
            {
                HomeReloadRequested?.Invoke();
            }
            return;
        }
        if (_recoveryCancellation is not null || _recoveryExhausted || _disposed)
        {
            return;
        }
        var pending = new CancellationTokenSource();
        _recoveryCancellation = pending;
        _ = RecoverLearning(pending);
    }

    /// <summary>
    /// Three attempts after 3, 10 and 30 seconds. A 429 failure with RetryAt stretches a delay;
    /// example: RetryAt 45 s away at the first step waits 45 s instead of 3. It stops early when
    /// retry is impossible or content is ready without pending authentication. It marks exhaustion
    /// only if still the owner, and this method disposes the source.
    /// </summary>
    private async Task RecoverLearning(CancellationTokenSource pending)
    {
        try
        {
            foreach (var seconds in new[] { 3, 10, 30 })
            {
                var delay = TimeSpan.FromSeconds(seconds);
                if (_feed.LastFailure is ApiException { Status: 429, RetryAt: { } retryAt })
                {
                    var wait = retryAt - DateTimeOffset.UtcNow;
                    if (wait > delay)
                    {
                        delay = wait;
                    }
                }
                await _recoveryDelay(delay, pending.Token);
                if (_disposed || !_feed.CanRetryLearning
                    || (!_feed.HasPendingAuthentication
                        && (State.RequiresExplicitLogin || ContentReady)))
                {
                    return;
                }
                await LearningAction(() => _feed.RetryLearning(State.Settings.RandomOrder, pending.Token));
            }
            if (ReferenceEquals(_recoveryCancellation, pending))
            {
                _recoveryExhausted = true;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            if (ReferenceEquals(_recoveryCancellation, pending))
            {
                _recoveryCancellation = null;
            }
            pending.Dispose();
        }
    }

    /// <summary>
    /// Clears only when a credential is present, no authentication is pending, no logout runs and
    /// the feed no longer requires login. The reliable commit is followed by OnFeedChanged to
    /// refresh presentation and speech under the signed-in state.
    /// </summary>
    private void ClearExplicitLoginRequirementIfAuthenticated()
    {
        if (_disposed || _logoutInProgress || _feed.HasPendingAuthentication
            || (!State.RequiresExplicitLogin && !State.LoginRecoveryAllowed)
            || !_feed.HasCredential || _feed.RequiresExplicitLogin)
        {
            return;
        }
        Commit(State with { RequiresExplicitLogin = false, LoginRecoveryAllowed = false }, reliable: true);
        OnFeedChanged();
        HomeReloadRequested?.Invoke();
    }

    /// <summary>
    /// Cancellations are silent. Expected errors are reported and remembered, and unexpected ones
    /// propagate. A success that leaves the feed "ready" clears the failure notice only if it is
    /// still shown. The finally always retries clearing the login requirement, since authentication
    /// can complete inside a failed action.
    /// </summary>
    private async Task LearningAction(Func<Task> action)
    {
        try
        {
            await action();
            if (!_disposed && _feed.SyncState == "ready")
            {
                if (_learningFailure is not null && _lastNotice == _learningFailure)
                {
                    Report("");
                }
                _learningFailure = null;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error) when (IsExpectedError(error))
        {
            if (!_disposed)
            {
                Report(_learningFailure = ErrorMessage(error));
            }
        }
        finally
        {
            try
            {
                ClearExplicitLoginRequirementIfAuthenticated();
            }
            catch (Exception error) when (IsExpectedError(error))
            {
                if (!_disposed)
                {
                    Report(_learningFailure = ErrorMessage(error));
                }
            }
        }
    }

    /// <summary>
    /// InvalidOperationException counts as expected, so guard exceptions thrown by methods of this
    /// class become notices.
    /// </summary>
    public static bool IsExpectedError(Exception ex)
        => ex is ApiException or System.Net.Http.HttpRequestException or TimeoutException
            or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException or InvalidOperationException
            or ClientLogoutSaveException;

    /// <summary>
    /// Arms are checked top to bottom. Example: an ApiException with status 403 and
    /// MembershipDenied misses the 401 arm and yields an empty message before the 403 arm; status
    /// 401 is matched first even when membership is denied.
    /// </summary>
    public static string ErrorMessage(Exception ex) => ex switch
    {
        ClientLogoutSaveException logout => logout.Message,
        System.Security.Cryptography.CryptographicException => "当前电脑用户无法解密同目录会话，原文件已保留，不会重建身份。",
        SessionStateException error => error.Message,
        LearningIsolationException error => error.Message,
        IOException or UnauthorizedAccessException => "State 保存失败，已保留原会话与位置。",
        ApiException { Status: 401 } => "桌面凭证已失效，旧账号内容已停止显示，请重新连接。",
        ApiException error when error.MembershipDenied => "",
        ApiException { Status: 403 } => "当前身份无权获取学习内容，请登录并选择可用范围。",
        ApiException { Status: 409, Code: "WELVORO_SELECTION_REQUIRED" } => "请在网页中重新选择学习范围，再点击打开客户端。",
        ApiException { Status: 429 } => "读取较频繁，已收到的内容仍可使用，请稍后继续。",
        ApiException error => $"学习请求未完成（HTTP {error.Status}），请稍后重试。",
        System.Net.Http.HttpRequestException => "学习服务连接暂时中断，请检查网络后重试。",
        TimeoutException => "学习服务连接超时，已保留可恢复状态。",
        JsonException => "服务端或本地数据不符合如影随形背单词合同，未应用无效内容。",
        _ => "学习服务暂时不可用，请稍后重试；不会使用旧版词库回退。",
    };

    /// <summary>
    /// BeginExit stops capture, the timer and recovery before _disposed is set. The feed handler is
    /// detached before the feed is disposed. Preferences are saved here only if PrepareForExit did
    /// not already flush and dispose the writer.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        BeginExit();
        _disposed = true;
        _collectionCancellation?.Cancel();
        _quickCapture?.Dispose();
        Updates?.Dispose();
        CancelLearningRecovery();
        StopPlaybackOperation();
        _rotation.Stop();
        _speech.Stop();
        _speech.Dispose();
        _feed.Changed -= OnFeedChanged;
        _feed.Dispose();
        if (!_exitPrepared)
        {
            try { _preferences.Save(State); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Report("退出前窗口偏好未能保存，已保留上次成功保存的设置。");
            }
            _preferences.Dispose();
        }
        _windows.Dispose();
    }

    /// <summary>
    /// Completes when the writer has no pending work.
    /// </summary>
    internal Task WhenPreferencesSaved() => _preferences.WhenIdle();

    /// <summary>
    /// Opens the URL with the shell's default handler and disposes any returned process handle;
    /// launch failures propagate to the caller.
    /// </summary>
    internal static void OpenBrowser(Uri url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri)
        {
            UseShellExecute = true,
        })?.Dispose();
    }
}
