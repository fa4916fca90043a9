/*
 * Answers JSON requests from the embedded web page with a serialized result envelope, or null when
 * a message is rejected. Handle checks the envelope keys and dispatches on type to AppRuntime, the
 * update coordinator or local payload parsers. For commands it runs the action first and then
 * reads fresh state through After, so the reply reflects the change. The settings schema declared
 * by the page is kept in _settingsSchema and applied by WireSettings to every settings reply. Only
 * desktopApi failures with a usable requestId produce an ok false envelope, and getHomeData
 * failures go through HomeFailure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using WELVORO.Windows.Models;
using WELVORO.Windows.Runtime;
using WELVORO.Windows.Services;
using WELVORO.Windows.Updates;

namespace WELVORO.Windows.Web;

internal sealed class SettingsBridge
{
    private readonly AppRuntime _runtime;
    /// <summary>
    /// Defaults to 8, so fields added for schemas 9 to 11 are hidden until the page declares its
    /// schema.
    /// </summary>
    private int _settingsSchema = 8;
    /// <summary>
    /// Restores that baseline until the next applyWELVOROClientSettings.
    /// </summary>
    public void ResetSettingsSchema() { _settingsSchema = 8; }

    public SettingsBridge(AppRuntime runtime) { _runtime = runtime; }

    public async Task<string?> Handle(string json)
    {
        string? type = null;
        string requestId = "";
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Any top-level key other than type, requestId and payload gets a null reply.
            if (root.EnumerateObject().Select(property => property.Name).Any(name => name is not ("type" or "requestId" or "payload"))) return null;
            type = Wire.Text(root, "type");
            requestId = Wire.Text(root, "requestId");
            // A missing payload is treated as {} so IsEmpty accepts it.
            JsonElement payload = Wire.Has(root, "payload") ? Wire.Get(root, "payload") : JsonDocument.Parse("{}").RootElement;
            // Arms guarded by IsEmpty refuse any payload content and fall through to the
            // unknown-request throw, which the final catch turns into null.
            // A failed getHomeData gets its own failure envelope so the page can tell retryable
            // errors and codes apart.
            if (type == "getHomeData" && IsEmpty(payload))
            {
                try { return Result(requestId, true, await _runtime.Home()); }
                catch (Exception error) { return HomeFailure(requestId, error); }
            }
            // Each arm yields the reply data, and any exception it throws is caught below. Some
            // arms accept any payload; getWindowVisibilityState and continueLearning ignore it
            // entirely.
            object? data = type switch
            {
                "ready" when IsEmpty(payload) => Context(),
                "getDesktopContext" when IsEmpty(payload) => Context(),
                "getWELVOROClientSettings" when IsEmpty(payload) => WireSettings(_runtime.ReadSettingsForWeb()),
                "applyWELVOROClientSettings" => await ApplySettings(payload),
                "getWindowVisibilityState" => _runtime.WindowVisibilityState(),
                "setWindowVisibility" => After(() => SetWindowVisibility(payload), () => _runtime.WindowVisibilityState()),
                "getPlaybackState" when IsEmpty(payload) => _runtime.PlaybackState(),
                "getWELVOROPathTitles" => _runtime.WELVOROPathTitles(),
                "togglePause" when IsEmpty(payload) => After(_runtime.TogglePauseFromWeb, () => _runtime.PlaybackState()),
                "showPrevious" when IsEmpty(payload) => await After(_runtime.ShowPreviousFromWeb(), () => _runtime.PlaybackState()),
                "showNext" when IsEmpty(payload) => await After(_runtime.ShowNextFromWeb(), () => _runtime.PlaybackState()),
                "toggleFloatingWindow" when IsEmpty(payload) => After(_runtime.ToggleFloatingWindow, () => _runtime.PlaybackState()),
                "openClientSettings" when IsEmpty(payload) => After(_runtime.OpenSettingsFromWeb, () => WireSettings(_runtime.ReadSettingsForWeb())),
                "syncNow" when IsEmpty(payload) => await After(_runtime.SyncNow(), Context),
                "getRecentPlayback" when IsEmpty(payload) => _runtime.RecentPlayback(),
                "replayRecentWord" => await After(ReplayRecentWord(payload), () => _runtime.PlaybackState()),
                "continueLearning" => await After(_runtime.ContinueLearning(), () => _runtime.PlaybackState()),
                "logoutPrileTor" when IsEmpty(payload) => await After(_runtime.Logout(), Context),
                "quitPrileTor" when IsEmpty(payload) => After(_runtime.RequestQuit, () => null),
                "openPrileTorHome" when IsEmpty(payload) => await After(_runtime.OpenPage("index"), () => null),
                "openPrileTorMember" when IsEmpty(payload) => await After(_runtime.OpenPage("member"), () => null),
                "openPrileTorWorkbench" => await After(OpenWorkbench(payload), () => null),
                "openPrileTorPlayback" when IsEmpty(payload) => await After(_runtime.OpenPage("playback"), () => null),
                "openPrileTorSettings" when IsEmpty(payload) => await After(_runtime.OpenPage("settings"), () => null),
                "desktopApi" when !_runtime.HasCredential => throw new InvalidOperationException("desktop_api_not_ready"),
                "desktopApi" => await _runtime.SettingsConsole(ConsoleQuery(payload)),
                "applyFloatingSettingsLocal" => await After(_runtime.ApplyFloatingSettings(payload), () => _runtime.FloatingSettings),
                "saveFloatingSettings" => await After(ApplyAndSaveFloating(payload), () => _runtime.FloatingSettings),
                "openExternal" => After(() => _runtime.OpenExternal(new Uri(Wire.Text(payload, "url"), UriKind.Absolute)), () => null),
                "getClientUpdateState" when IsEmpty(payload) => Updates.Read(),
                "checkClientUpdate" when IsEmpty(payload) => Updates.Check(true),
                "downloadClientUpdate" when IsEmpty(payload) => Updates.Download(),
                "dismissClientUpdate" when IsEmpty(payload) => await Updates.DismissAndWait(),
                _ => throw new InvalidOperationException("unknown_or_invalid_request")
            };
            // data may be null, as for quitPrileTor and the page opens, and is still sent with ok
            // true.
            return Result(requestId, true, data);
        }
        catch (Exception ex) when (type == "desktopApi" && requestId.Length is > 0 and <= 80)
        {
            // Only ApiException and LearningIsolationException show their own message, and other
            // failures get a generic text. A requestId that is empty or over 80 characters skips
            // this catch and gets null.
            return Result(requestId, false, null, ex is ApiException or LearningIsolationException ? AppRuntime.ErrorMessage(ex) : "请求失败，请稍后重试。");
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs the action and then builds the reply state, so the state reflects the action's effect.
    /// Exceptions reach Handle.
    /// </summary>
    private static object? After(Action action, Func<object?> state) { action(); return state(); }

    /// <summary>
    /// Awaits the action before reading state.
    /// </summary>
    private static async Task<object?> After(Task action, Func<object?> state) { await action; return state(); }

    /// <summary>
    /// The schema the page sends is remembered, so later replies strip the fields it does not know.
    /// </summary>
    private async Task<object?> ApplySettings(JsonElement payload)
    {
        // Parsing comes first, so a bad payload leaves _settingsSchema unchanged. The schema is
        // stored before ApplySettings, so it stays updated even if applying fails.
        ClientSettings settings = ClientSettings.Parse(payload, _runtime.ReadSettingsForWeb());
        _settingsSchema = Wire.Get(payload, "schema_version").GetInt32();
        await _runtime.ApplySettings(settings);
        return WireSettings(_runtime.ReadSettingsForWeb());
    }

    private void SetWindowVisibility(JsonElement payload)
    {
        Wire.Keys(payload, new[] { "target", "visible" });
        string target = Wire.Text(payload, "target");
        // target must be window or all; any other value throws.
        if (target is not ("window" or "all")) throw Wire.Invalid();
        _runtime.SetWindowVisibility(target, Wire.Get(payload, "visible").GetBoolean());
    }

    private Task ReplayRecentWord(JsonElement payload)
    {
        Wire.Keys(payload, new[] { "itemId" });
        return _runtime.ReplayRecentWord(Wire.Text(payload, "itemId"));
    }

    private Task OpenWorkbench(JsonElement payload)
    {
        Wire.Keys(payload, Array.Empty<string>(), new[] { "destination" });
        return _runtime.OpenPage("workbench", Wire.OptionalText(payload, "destination"));
    }

    /// <summary>
    /// Saves only after applying succeeds.
    /// </summary>
    private async Task ApplyAndSaveFloating(JsonElement payload)
    {
        await _runtime.ApplyFloatingSettings(payload);
        await _runtime.SaveFloatingSettings();
    }

    /// <summary>
    /// Throws when the runtime has no coordinator, which Handle turns into a null reply.
    /// </summary>
    private ClientUpdateCoordinator Updates => _runtime.Updates ?? throw new InvalidOperationException("updates_not_ready");

    /// <summary>
    /// The capabilities sent to the page are the request types below plus mouseCircleQuickCapture.
    /// </summary>
    private object Context()
    {
        return new
        {
            clientVersion = Configuration.ClientEnvironment.Version,
            protocol = new { major = 2, minor = 11, capabilities = Capabilities.Concat(new[] { "mouseCircleQuickCapture" }).ToArray() },
            platform = "Windows",
            membershipModel = Configuration.ClientEnvironment.BusinessMode,
            versionState = Configuration.ClientEnvironment.Channel,
            hasCredential = _runtime.HasCredential,
            contentReady = _runtime.ContentReady,
            syncState = _runtime.SyncState,
            settings = _runtime.FloatingSettings
        };
    }

    /// <summary>
    /// Lists every request type Handle serves, including getHomeData. A new type needs an entry
    /// here as well as an arm in Handle.
    /// </summary>
    private static readonly string[] Capabilities = new[] { "ready", "getDesktopContext", "getWELVOROClientSettings", "applyWELVOROClientSettings", "getWindowVisibilityState", "setWindowVisibility", "getPlaybackState", "getWELVOROPathTitles", "togglePause", "toggleFloatingWindow", "openClientSettings", "getHomeData", "syncNow", "showPrevious", "showNext", "getRecentPlayback", "replayRecentWord", "continueLearning", "logoutPrileTor", "quitPrileTor", "openPrileTorHome", "openPrileTorMember", "openPrileTorWorkbench", "openPrileTorPlayback", "openPrileTorSettings", "desktopApi", "applyFloatingSettingsLocal", "saveFloatingSettings", "openExternal", "getClientUpdateState", "checkClientUpdate", "downloadClientUpdate", "dismissClientUpdate" };

    /// <summary>
    /// Only a GET of desktop/v2/settings-console is allowed, with method case and surrounding
    /// slashes ignored. For example, "get" with "/desktop/v2/settings-console/" passes.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ConsoleQuery(JsonElement payload)
    {
        Wire.Keys(payload, new[] { "method", "path" }, new[] { "query" });
        if (Wire.Text(payload, "method").ToUpperInvariant() != "GET" || Wire.Text(payload, "path").Trim('/') != "desktop/v2/settings-console") throw Wire.Invalid();
        JsonElement query = Wire.Get(payload, "query");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // An undefined or null query yields no parameters; any other non-object throws.
        if (query.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return values;
        if (query.ValueKind != JsonValueKind.Object) throw Wire.Invalid();
        foreach (JsonProperty property in query.EnumerateObject())
        {
            string text = Wire.Text(property.Value);
            // Allows at most 20 entries, names of 1 to 64 characters, values up to 4096 characters
            // and no duplicate names. A 21st entry throws because Count is already 20.
            if (values.Count >= 20 || property.Name.Length is 0 or > 64 || text.Length > 4096 || !values.TryAdd(property.Name, text)) throw Wire.Invalid();
        }
        return values;
    }

    /// <summary>
    /// Drops fields newer than the page's schema. At 9, shake_sensitivity stays but
    /// follow_degree_visible and hide_all_on_bottom_left_corner are removed; at 11, all stay.
    /// schema_version echoes the stored value.
    /// </summary>
    public JsonElement WireSettings(ClientSettings settings)
    {
        JsonObject value = JsonSerializer.SerializeToNode(settings, ClientSettings.Json)!.AsObject();
        if (_settingsSchema < 11) value.Remove("hide_all_on_bottom_left_corner");
        if (_settingsSchema < 10) value.Remove("follow_degree_visible");
        if (_settingsSchema < 9) value.Remove("shake_sensitivity");
        value["schema_version"] = _settingsSchema;
        return JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// Undefined, null or {} count as empty; an empty array does not.
    /// </summary>
    private static bool IsEmpty(JsonElement payload) => payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || (payload.ValueKind == JsonValueKind.Object && !payload.EnumerateObject().Any());

    private static string Result(string requestId, bool ok, object? data = null, string message = "")
    {
        // The envelope holds type result, the echoed requestId, and ok, data and message.
        return JsonSerializer.Serialize(new { type = "result", requestId, result = new { ok, data, message } });
    }

    /// <summary>
    /// A LearningIsolationException is unwrapped to its Rejection, so the inner API error decides
    /// the reply. HTTP 401 maps to DESKTOP_CREDENTIAL_INVALID. Other API codes pass only if they
    /// are up to 80 uppercase letters, digits or underscores, so RATE_LIMIT passes and rate-limit
    /// becomes null.
    /// </summary>
    internal static string HomeFailure(string requestId, Exception error)
    {
        if (error is LearningIsolationException rejected) error = rejected.Rejection;
        string? code = (error as ApiException)?.Status == 401 ? "DESKTOP_CREDENTIAL_INVALID" : (error as ApiException)?.Code;
        if (code is not null && (code.Length > 80 || code.Any(c => c is not ((>= 'A' and <= 'Z') or '_' or (>= '0' and <= '9'))))) code = null;
        // Only membership denials show the runtime's message. retryable comes from
        // ApiException.IsTransient on the unwrapped error.
        return JsonSerializer.Serialize(new
        {
            type = "result",
            requestId,
            result = new
            {
                ok = false,
                message = (error as ApiException)?.MembershipDenied == true ? AppRuntime.ErrorMessage(error) : "首页数据暂时无法读取，请稍后重试。",
                code,
                retryable = ApiException.IsTransient(error)
            }
        });
    }
}
