/*
 * Starts the desktop client: it parses the launch arguments, prepares the state directory, and
 * takes an exclusive lock file so that only one process runs. It then loads settings and connects
 * the runtime, main window, tray icon, hotkeys and activation pipe through runtime events. A
 * second start hands its request to the running instance and exits. Launch, pipe and window
 * activations all go through HandleActivation, and tray, runtime and update exits go through
 * RequestExit, which saves state before Shutdown. Update checks start after launch, then run each
 * minute and on resume from sleep.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.Native;
using WELVORO.Windows.Runtime;
using WELVORO.Windows.Services;
using WELVORO.Windows.UI;
using WELVORO.Windows.Updates;
using WELVORO.Windows.Web;

namespace WELVORO.Windows;

public partial class App : Application
{
    /// <summary>
    /// Opened with FileShare.None in OnStartup and disposed last in OnExit, so the lock is freed
    /// only after everything else is released.
    /// </summary>
    private FileStream _instanceLock;
    private AppRuntime _runtime;
    private UI.MainWindow _main;
    private TrayIcon _tray;
    private HotKeyService _keys;
    private SingleInstanceChannel _activations;
    private DispatcherTimer _updateTimer;
    /// <summary>
    /// Set when exit begins, so repeated exit requests are ignored and late update setup stops; it
    /// is reset if saving fails so the user can retry.
    /// </summary>
    private bool _exitRequested;
    private ClientStartupStatistics _startupStatistics;

    /// <summary>
    /// Result of the WebView runtime check made once at startup and handed to the main window.
    /// </summary>
    internal WebViewRuntimeCheckResult StartupWebViewCheck { get; private set; }

    /// <summary>
    /// Declared async void, so its caller never sees its exceptions; each step that can fail
    /// catches its expected errors, shows a dialog and shuts down before anything is wired.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ActivationRequest request;
        try
        {
            request = ActivationRequest.Parse(e.Args);
        }
        catch (ArgumentException error)
        {
            AppDialog.Show(error.Message);
            Shutdown(1);
            return;
        }

        try
        {
            // Must succeed before the lock file and the settings are opened, since both live under
            // AppPaths.StateDirectory.
            AppPaths.Initialize();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppDialog.Show("无法准备 EXE 同目录的 State 数据目录，客户端将退出。" + error.Message);
            Shutdown(1);
            return;
        }
        try
        {
            // Held for the whole run: the update helper replaces files only once no instance
            // holds it.
            _instanceLock = new FileStream(Path.Combine(AppPaths.StateDirectory, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            // Another instance runs: it gets this start's request and this process ends.
            if (!await SingleInstanceChannel.Forward(request))
            {
                AppDialog.Show("如影随形背单词已在运行，但未能响应本次打开，请稍后重试。");
            }
            Shutdown();
            return;
        }
        catch (UnauthorizedAccessException error)
        {
            AppDialog.Show("无法写入 EXE 同目录的 State，客户端将退出。" + error.Message);
            Shutdown(1);
            return;
        }

        StartupWebViewCheck = WebViewRuntimeCheck.Check();

        SettingsStore store = new SettingsStore();
        LocalState state;
        try
        {
            state = store.Load();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The broken file stays as it is; starting with defaults would overwrite it on the
            // first save.
            AppDialog.Show("State 中的本机设置 settings.json 无法读取，原文件已保留，未作覆盖。请修复或移走该文件后重新启动客户端。");
            Shutdown(1);
            return;
        }

        _runtime = new AppRuntime(store, state);
        // HandleActivation returns early while _main or _runtime is null, so activations do
        // nothing until these are built.
        _main = new UI.MainWindow(_runtime, StartupWebViewCheck, HandleActivation);
        _tray = new TrayIcon(_runtime, () => _main.Open(false, true), () => RequestExit());
        _keys = new HotKeyService(_runtime.ToggleVisible, _runtime.ToggleFollow, _runtime.TogglePause, _runtime.ToggleAllWindows);
        _runtime.AttachHotKeys(_keys.Configure);
        // The pipe may deliver off the UI thread.
        _activations = new SingleInstanceChannel(next => Dispatcher.BeginInvoke(new Action(() => HandleActivation(next))));
        _runtime.OpenRequested += settings => _main.Open(settings, true);
        _runtime.QuitRequested += () => RequestExit();
        _runtime.Notice += _main.ShowNotice;
        _runtime.PageRequested += _main.Navigate;
        _runtime.HomeReloadRequested += _main.ReloadHome;
        _runtime.SettingsChanged += _main.NotifySettingsChanged;
        _runtime.QuickCaptureSettingsRequested += () => _main.Open(true, true);

        // Start is called only after every event handler is attached, so any event it raises
        // already has a handler.
        _runtime.Start();
        try
        {
            // The consent prompt is passed as a callback and is owned by the main window.
            ProtocolRegistration.Ensure(new WindowsProtocolRegistrationStore(AppPaths.LauncherPath), AppPaths.LauncherPath, () => AppDialog.Show(
                "允许网站上的“启动”“登录”等链接直接打开如影随形背单词吗？只会为当前 Windows 用户登记，之后不再询问。",
                "网页唤起客户端",
                _main,
                "允许",
                "暂不"));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or InvalidOperationException)
        {
            // The client runs on without it; only links from the website cannot reach it.
            _runtime.Report("未能登记网页唤起，网站上的链接暂时无法打开客户端。");
        }

        // The launch request is handled last, once the runtime and window exist; a plain start
        // with no link simply opens the main window.
        HandleActivation(request);
        // Not awaited, so OnStartup finishes while update setup runs on.
        _ = StartUpdateChecks();
    }

    private async Task StartUpdateChecks()
    {
        // On a prepared update, the callback asks for an exit with updatePrepared set, posted to
        // the UI thread; the check below stops setup if exit began during the await.
        await _runtime.EnableUpdates(() =>
        {
            Dispatcher.BeginInvoke(new Action(() => RequestExit(true)));
        });
        if (_exitRequested)
        {
            return;
        }

        ClientUpdateCoordinator updates = _runtime.Updates;
        // When this is null, no timer or power handler is registered.
        if (updates == null)
        {
            return;
        }

        updates.AutomaticUpdateAvailable += OfferUpdate;
        // Background priority keeps ticks behind UI work; each minute CheckDue decides whether a
        // check is due.
        _updateTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMinutes(1) };
        _updateTimer.Tick += (_, _) => updates.CheckDue();
        // Removed again in OnExit, because a static event would otherwise keep this App
        // referenced.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _updateTimer.Start();
        // The first check runs at once instead of a minute later.
        updates.CheckDue();
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            // Posted to the dispatcher so that CheckDue runs on the UI thread.
            Dispatcher.BeginInvoke(new Action(() => _runtime?.Updates?.CheckDue()));
        }
    }

    private void OfferUpdate(UpdateOffer offer)
    {
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            ClientUpdateCoordinator updates = _runtime?.Updates;
            // An offer is dropped once the coordinator targets another version, for example an
            // offer for 2.1 while the state already targets 2.2.
            if (updates == null || updates.Read().TargetVersion != offer.Version)
            {
                return;
            }

            bool accepted = AppDialog.Show(
                "发现新版本 " + offer.Version + "。下载完成后将保存状态并重启客户端。选择稍后，本版本不再自动提醒，仍可在设置中手动检查。",
                "发现新版本",
                _main,
                "下载更新",
                "稍后");
            // Checked again after the modal dialog, since the state may change while the user
            // decides.
            if (updates.Read().TargetVersion != offer.Version)
            {
                return;
            }

            if (accepted)
            {
                updates.Download();
                // PendingOperation completes when the download ends; only then is an error state
                // shown with its message.
                await updates.PendingOperation;
                if (updates.Read().State == "error")
                {
                    AppDialog.Show(updates.Read().Message, "更新未完成", _main, "知道了", null);
                }
            }
            else
            {
                // Declining is recorded through DismissAndWait; an error while saving it gets its
                // own dialog.
                await updates.DismissAndWait();
                if (updates.Read().State == "error")
                {
                    AppDialog.Show(updates.Read().Message, "更新偏好未保存", _main, "知道了", null);
                }
            }
        }));
    }

    /// <summary>
    /// Ignored while the window or runtime is missing, or while an exit for an update is pending.
    /// </summary>
    private async void HandleActivation(ActivationRequest request)
    {
        if (_main == null || _runtime == null || _runtime.UpdateExitPending)
        {
            return;
        }

        // A sync-position link is handled on its own: the position is synced and the client is
        // activated only if the link asks for it, with no window opened.
        string syncRequestId = DesktopLinks.SyncPositionRequestId(request.Link);
        if (syncRequestId != null)
        {
            await _runtime.SyncPosition(syncRequestId);
            if (DesktopLinks.ActivatesClient(request.Link))
            {
                await _runtime.ActivateFromWeb();
            }
            return;
        }

        // Start links do not open the main window here; any other link, or no link, opens it
        // before the link is handled.
        if (request.Link == null || !DesktopLinks.IsStart(request.Link))
        {
            _main.Open(false, false);
        }

        string link = request.Link;
        if (link != null)
        {
            await _main.HandleDesktopLink(link);
        }
    }

    private async void RequestExit(bool updatePrepared = false)
    {
        // Only the update callback passes updatePrepared, which lets the update exit pass the
        // UpdateExitPending guard while ordinary exits are refused.
        if (_exitRequested || (!updatePrepared && (_runtime?.UpdateExitPending ?? false)))
        {
            return;
        }

        _exitRequested = true;
        _updateTimer?.Stop();
        try
        {
            if (_runtime != null)
            {
                await _runtime.PrepareForExit(updatePrepared);
            }
            // Reached only if PrepareForExit finished without throwing.
            Shutdown();
        }
        catch (Exception ex) when (AppRuntime.IsExpectedError(ex) || ex is OperationCanceledException)
        {
            // The exit is rolled back and the timer restarts, so the client keeps running and the
            // user can try again.
            _exitRequested = false;
            _updateTimer?.Start();
            AppDialog.Show("退出前未能保存当前设置，客户端已保留运行。请检查 State 写入权限后重试。", "如影随形背单词", null, "知道了", null);
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (!e.Cancel)
        {
            // Runs only when the session end was not cancelled; unlike RequestExit it does not
            // await, since the session is ending.
            _runtime?.BeginExit();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The timer and power event go first so that no check starts mid-teardown, and the
        // instance lock goes last.
        _updateTimer?.Stop();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _keys?.Dispose();
        _activations?.Dispose();
        _tray?.Dispose();
        _runtime?.Dispose();
        _main?.Dispose();
        _instanceLock?.Dispose();
        base.OnExit(e);
    }
}
