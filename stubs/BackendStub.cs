// Stand-in for the PrileTor learning backend (the API under ClientEnvironment.Api), which can't be
// had here. Only the tests use it. It keeps real in-memory state and answers every path that
// PrileTorApiClient sends, computed from that state, over plain HTTP and JSON.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrileTor.Stubs;

/// <summary>A position the client reported through the progress endpoint.</summary>
public sealed record PositionReport(string ReportId, long SelectionRevision, string BatchRequestId, string? ItemId, int Index, long Sequence);

public sealed class BackendStub : HttpMessageHandler
{
    private const string Independent = "client_independent";

    private sealed record Word(string ItemId, string Lemma);
    private sealed record Selection(long Revision, string RootId, string Title, Word[] Words);
    private sealed record Ticket(string Device, Account Account);

    private sealed class Account(string name, long uid)
    {
        public string Name { get; } = name;
        public long Uid { get; } = uid;
        public bool Member { get; set; }
        public Selection? Selection { get; set; }
        public PositionReport? Position { get; set; }
        public JsonObject? FloatingSettings { get; set; }
        public List<(string ItemId, string Title, string Markdown)> Inbox { get; } = [];
    }

    /// <summary>A device credential; anonymous ones have no account.</summary>
    private sealed class Credential(string device, Account? account)
    {
        public string Device { get; } = device;
        public Account? Account { get; } = account;
        public bool Revoked { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Credential> _credentials = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Account> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Ticket> _tickets = new(StringComparer.Ordinal);
    // Every batch handed out, by request id, with the selection revision it was cut from.
    private readonly Dictionary<string, (Account Account, long Revision)> _batches = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _requests = new(StringComparer.Ordinal);
    private (string Version, string Url, long Bytes, string Sha256)? _update;
    private TimeSpan? _nextBatchRetryAfter;
    private long _ids;
    private long _revisions;

    /// <summary>Words in a follow-up batch; a bootstrap asks for its own count.</summary>
    public int BatchSize { get; set; } = 3;

    /// <summary>Plays the website's sign-in: a one-time code the page hands to priletor://auth-callback?code=….</summary>
    public string IssueSignInCode(string account)
    {
        lock (_gate)
        {
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _codes[code] = AccountNamed(account);
            return code;
        }
    }

    /// <summary>The only way a learner gets membership.</summary>
    public void GrantMembership(string account)
    {
        lock (_gate) AccountNamed(account).Member = true;
    }

    /// <summary>Offered by the update check to clients older than version.</summary>
    public void PublishUpdate(string version, string url, long bytes, string sha256)
    {
        lock (_gate) _update = (version, url, bytes, sha256);
    }

    /// <summary>Gives the account a selection of words, or replaces it with a new revision.</summary>
    public void SetSelection(string account, string title, params string[] words)
    {
        lock (_gate)
        {
            AccountNamed(account).Selection = new(++_revisions, NewId('s'), title, words.Select(word => new Word(NewId('w'), word)).ToArray());
        }
    }

    /// <summary>Revokes every credential of the account, so its next request gets 401.</summary>
    public void RevokeCredentials(string account)
    {
        lock (_gate)
        {
            foreach (var credential in _credentials.Values.Where(value => value.Account?.Name == account)) credential.Revoked = true;
        }
    }

    /// <summary>The next batch request is answered with 429 and this Retry-After.</summary>
    public void RateLimitNextBatch(TimeSpan retryAfter)
    {
        lock (_gate) _nextBatchRetryAfter = retryAfter;
    }

    /// <summary>How many requests reached the path, e.g. "priletor/client/native/batch".</summary>
    public int Requests(string path)
    {
        lock (_gate) return _requests.GetValueOrDefault(path);
    }

    public PositionReport? ReportedPosition(string account)
    {
        lock (_gate) return _accounts.TryGetValue(account, out var value) ? value.Position : null;
    }

    public IReadOnlyList<string> InboxTitles(string account)
    {
        lock (_gate) return _accounts.TryGetValue(account, out var value) ? value.Inbox.Select(item => item.Title).ToArray() : [];
    }

    public string? ItemIdOf(string account, string lemma)
    {
        lock (_gate) return _accounts.TryGetValue(account, out var value) ? value.Selection?.Words.FirstOrDefault(word => word.Lemma == lemma)?.ItemId : null;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        path = path.StartsWith("/api/", StringComparison.Ordinal) ? path[5..] : path;
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        var body = string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text) as JsonObject;
        lock (_gate)
        {
            _requests[path] = _requests.GetValueOrDefault(path) + 1;
            var credential = request.Headers.Authorization is { Scheme: "Bearer", Parameter: { } token } ? token : null;
            var post = request.Method == HttpMethod.Post;
            return (path, post) switch
            {
                ("desktop/anonymous-session", true) => AnonymousSession(body),
                ("desktop/register-device", true) => Authorized(credential, found => RegisterDevice(found, body)),
                ("desktop/auth-callback", true) => Authorized(credential, found => AuthCallback(credential!, found, body)),
                ("desktop/logout", true) => Authorized(credential, found => { found.Revoked = true; return Ok(new { logged_out = true }); }),
                ("priletor/client/native/home", false) => Member(credential, Home),
                ("desktop/v2/updates/check", true) => credential is not null && Find(credential) is null ? Unauthorized() : UpdateCheck(body),
                ("desktop/v2/settings-console", false) => SignedIn(credential, account => SettingsConsole(account, request.RequestUri.Query)),
                ("desktop/floating-settings", true) => SignedIn(credential, account => { account.FloatingSettings = body; return Ok(new { saved = true, settings = body }); }),
                ("desktop/web-ticket", true) => Authorized(credential, found => WebTicket(found, body)),
                ("priletor/v2/workbench/inbox/items", true) => InboxItem(request, body),
                ("priletor/client/native/batch", true) => Member(credential, account => Batch(account, body)),
                ("desktop/v2/welvoro/progress", true) => Member(credential, account => Progress(account, body)),
                _ => Error(HttpStatusCode.NotFound, "NOT_FOUND"),
            };
        }
    }

    private HttpResponseMessage AnonymousSession(JsonObject? body)
    {
        var device = Text(body, "device_install_id");
        var candidate = Text(body, "credential_candidate_id");
        if (device is null || !ValidCredential(candidate)) return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        if (_credentials.ContainsKey(candidate!)) return Error(HttpStatusCode.Conflict, "CREDENTIAL_CONFLICT");
        _credentials[candidate!] = new(device, null);
        return Ok(new { token = candidate, anonymous = true });
    }

    private static HttpResponseMessage RegisterDevice(Credential credential, JsonObject? body) =>
        Text(body, "device_install_id") != credential.Device
            ? Error(HttpStatusCode.Conflict, "DEVICE_MISMATCH")
            : Ok(new { device_id = credential.Device, bound = credential.Account is not null, uid = credential.Account?.Uid });

    /// <summary>An unknown or used code is a 401: the client then keeps its previous credential.</summary>
    private HttpResponseMessage AuthCallback(string current, Credential credential, JsonObject? body)
    {
        var code = Text(body, "code");
        var candidate = Text(body, "credential_candidate_id");
        if (code is null || !_codes.Remove(code, out var account)) return Unauthorized();
        if (!ValidCredential(candidate)) return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        if (_credentials.ContainsKey(candidate!)) return Error(HttpStatusCode.Conflict, "CREDENTIAL_CONFLICT");
        _credentials[candidate!] = new(credential.Device, account);
        // The device's anonymous identity is replaced by the account's.
        if (credential.Account is null) _credentials[current].Revoked = true;
        return Ok(new { token = candidate, uid = account.Uid });
    }

    private static HttpResponseMessage Home(Account account) => Ok(new
    {
        schema_version = 1,
        business_mode = Independent,
        local_demo = false,
        account = new { signed_in = true, uid = account.Uid, name = account.Name },
        selection = account.Selection is { } selection ? new { title = selection.Title, word_count = selection.Words.Length, selection_revision = selection.Revision } : null,
        inbox_count = account.Inbox.Count,
    });

    private HttpResponseMessage UpdateCheck(JsonObject? body)
    {
        if (!Version.TryParse(Text(body, "current_version"), out var current)) return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        return _update is { } update && Version.Parse(update.Version) > current
            ? Ok(new { update_available = true, target_version = update.Version, download_url = update.Url, size_bytes = update.Bytes, sha256 = update.Sha256 })
            : Ok(new { update_available = false });
    }

    private static HttpResponseMessage SettingsConsole(Account account, string query)
    {
        var fields = new JsonObject();
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=', 2)))
            fields[Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
        return Ok(new { query = fields, membership = new { active = account.Member }, floating_settings = account.FloatingSettings ?? new JsonObject() });
    }

    private HttpResponseMessage WebTicket(Credential credential, JsonObject? body)
    {
        if (credential.Account is null) return Error(HttpStatusCode.Forbidden, "CLIENT_LOGIN_REQUIRED");
        if (Text(body, "device_install_id") != credential.Device) return Error(HttpStatusCode.Conflict, "DEVICE_MISMATCH");
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tickets[ticket] = new(credential.Device, credential.Account);
        return Ok(new { ticket, target = Text(body, "target"), expires_in = 60 });
    }

    /// <summary>A ticket is good for one item, from the device it was issued to.</summary>
    private HttpResponseMessage InboxItem(HttpRequestMessage request, JsonObject? body)
    {
        var ticket = request.Headers.TryGetValues("X-PrileTor-Ticket", out var tickets) ? tickets.Single() : null;
        var device = request.Headers.TryGetValues("X-Device-Id", out var devices) ? devices.Single() : null;
        if (ticket is null || !_tickets.Remove(ticket, out var issued) || issued.Device != device) return Unauthorized();
        var title = Text(body, "title");
        var markdown = Text(body, "markdown_body");
        if (string.IsNullOrWhiteSpace(title) || markdown is null || Text(body, "kind") != "markdown_v1") return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var itemId = NewId('i');
        issued.Account.Inbox.Add((itemId, title, markdown));
        return Ok(new { item = new { item_id = itemId, title } });
    }

    /// <summary>
    /// A bootstrap ({count, request_id}) starts at the last reported word, or the first; a
    /// follow-up names the revision and scope it continues and the word to start at.
    /// </summary>
    private HttpResponseMessage Batch(Account account, JsonObject? body)
    {
        if (_nextBatchRetryAfter is { } retryAfter)
        {
            _nextBatchRetryAfter = null;
            var limited = Error(HttpStatusCode.TooManyRequests, "PRILETOR_CONTENT_RATE_LIMITED");
            limited.Headers.RetryAfter = new RetryConditionHeaderValue(retryAfter);
            return limited;
        }
        if (account.Selection is not { } selection) return Error(HttpStatusCode.Conflict, "WELVORO_SELECTION_REQUIRED");
        var requestId = Text(body, "request_id");
        if (string.IsNullOrWhiteSpace(requestId)) return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var followUp = body!["selection_revision"] is not null;
        if (followUp && (body["selection_revision"]!.GetValue<long>() != selection.Revision || Text(body, "scope_root_item_id") != selection.RootId))
            return Error(HttpStatusCode.Conflict, "WELVORO_SELECTION_CHANGED");
        var startId = followUp ? Text(body, "next_item_id")
            : account.Position is { } position && position.SelectionRevision == selection.Revision ? position.ItemId : null;
        var words = selection.Words;
        if (words.Length == 0)
            return Ok(BatchBody(requestId!, selection, [], null, "no_eligible_items"));
        var start = Math.Max(0, Array.FindIndex(words, word => word.ItemId == startId));
        var count = Math.Clamp(body["count"] is { } asked ? asked.GetValue<int>() : BatchSize, 1, words.Length);
        var items = Enumerable.Range(0, count).Select(offset => words[(start + offset) % words.Length]).ToArray();
        _batches[requestId!] = (account, selection.Revision);
        return Ok(BatchBody(requestId!, selection, items, words[(start + count) % words.Length].ItemId, null));
    }

    private object BatchBody(string requestId, Selection selection, Word[] items, string? next, string? emptyReason) => new
    {
        schema_version = 2,
        selection_revision = selection.Revision,
        request_id = requestId,
        server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        scope_path_item_ids = new[] { selection.RootId },
        scope_root_item_id = selection.RootId,
        next_item_id = next,
        empty_reason = emptyReason,
        batch_items = items.Select(word => new
        {
            item_id = word.ItemId,
            item_type = "word",
            title = word.Lemma,
            content_schema = "word_payload_v2",
            path_titles = new[] { selection.Title },
            payload = new
            {
                schema_version = 2,
                entry_type = "word",
                lemma = word.Lemma,
                definition = $"{word.Lemma} 的释义",
                pronunciations = Array.Empty<object>(),
                forms = new { },
                resources = Array.Empty<object>(),
            },
        }).ToArray(),
    };

    private HttpResponseMessage Progress(Account account, JsonObject? body)
    {
        var reportId = Text(body, "report_id");
        var batchId = Text(body, "batch_request_id");
        if (reportId is null || batchId is null || body!["progress_sequence"] is not { } sequence || body["current_index"] is not { } index)
            return Error(HttpStatusCode.BadRequest, "INVALID_REQUEST");
        var revision = body["selection_revision"]?.GetValue<long>();
        if (account.Selection is not { } selection || revision != selection.Revision) return Error(HttpStatusCode.Conflict, "WELVORO_SELECTION_CHANGED");
        if (!_batches.TryGetValue(batchId, out var batch) || batch.Account != account) return Error(HttpStatusCode.Conflict, "WELVORO_BATCH_UNKNOWN");
        account.Position = new(reportId, selection.Revision, batchId, Text(body, "current_item_id"), index.GetValue<int>(), sequence.GetValue<long>());
        return Ok(new { schema_version = 2, report_id = reportId, accepted_progress_sequence = account.Position.Sequence, server_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    private Credential? Find(string? token) =>
        token is not null && _credentials.TryGetValue(token, out var found) && !found.Revoked ? found : null;

    private HttpResponseMessage Authorized(string? token, Func<Credential, HttpResponseMessage> answer) =>
        Find(token) is { } found ? answer(found) : Unauthorized();

    /// <summary>Anonymous credentials are asked to sign in.</summary>
    private HttpResponseMessage SignedIn(string? token, Func<Account, HttpResponseMessage> answer) =>
        Authorized(token, found => found.Account is { } account ? answer(account) : Error(HttpStatusCode.Forbidden, "CLIENT_LOGIN_REQUIRED"));

    /// <summary>Learning content needs a paid membership, which only GrantMembership gives.</summary>
    private HttpResponseMessage Member(string? token, Func<Account, HttpResponseMessage> answer) =>
        SignedIn(token, account => account.Member ? answer(account) : Error(HttpStatusCode.Forbidden, "PRILETOR_MEMBERSHIP_REQUIRED"));

    private Account AccountNamed(string name)
    {
        if (!_accounts.TryGetValue(name, out var account)) _accounts[name] = account = new(name, _accounts.Count + 1);
        return account;
    }

    /// <summary>Ids are 20 lowercase letters and digits, as the client's contract requires.</summary>
    private string NewId(char kind) => $"{kind}{++_ids:D19}";

    private static bool ValidCredential(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static string? Text(JsonObject? body, string name) =>
        body?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static HttpResponseMessage Ok(object data) => Json(HttpStatusCode.OK, new { ok = true, data });

    private static HttpResponseMessage Unauthorized() => Error(HttpStatusCode.Unauthorized, "DESKTOP_CREDENTIAL_INVALID");

    private static HttpResponseMessage Error(HttpStatusCode status, string code) => Json(status, new { ok = false, code });

    private static HttpResponseMessage Json(HttpStatusCode status, object value) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}
