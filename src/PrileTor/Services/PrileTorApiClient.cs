/*
 * Wraps the calls a desktop client makes to its backend: each public method picks a relative path,
 * an optional bearer credential and an optional body, and all of them go through Send. Send issues
 * a GET when the body is null and a JSON POST otherwise, then turns the HTTP status and the JSON
 * envelope into either an ApiException or a cloned result element. Calls to the batch endpoint
 * share a client-side retry gate held in two fields. That gate makes the instance stateful across
 * calls, and Dispose releases the underlying HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.QuickCapture;
using WELVORO.Windows.Updates;
namespace WELVORO.Windows.Services;
/// <summary>Client of the independent PrileTor backend.</summary>
internal sealed class PrileTorApiClient : IDisposable
{
    public static readonly Uri Product = ClientEnvironment.BusinessProduct;
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the earliest time the batch endpoint may be called again; the default value is in the
    /// past, so nothing is blocked until a 429 response is seen.
    /// </summary>
    private DateTimeOffset _contentRetryAt;
    /// <summary>
    /// Holds the credential that the current retry time belongs to, which can be null.
    /// </summary>
    private string? _contentRetryCredential;
    public PrileTorApiClient(HttpMessageHandler? handler = null)
    {
        // A supplied handler is used as is; the default one follows no redirects and sends no
        // cookies or proxy traffic.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        // Responses are read fully into memory, so a body over 8 MiB (8 × 1024 × 1024 bytes) fails
        // the request, and a request taking over 15 seconds is cut off.
        _http = new(handler)
        {
            BaseAddress = ClientEnvironment.Api, Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 8_388_608,
        };
    }
    /// <summary>
    /// Sends no Authorization header because the credential is null; the device details go in a
    /// POST body.
    /// </summary>
    public Task<JsonElement> Anonymous(string device, string? candidate, CancellationToken ct) =>
        Send("desktop/anonymous-session", null, new { device_install_id = device, credential_candidate_id = candidate, computer_name = Environment.MachineName, os_version = Environment.OSVersion.VersionString, app_version = ClientEnvironment.Version, update_channel = ClientEnvironment.Channel }, ct);
    public async Task<JsonElement> Register(string device, string credential, CancellationToken ct)
    {
        var value = await Send("desktop/register-device", credential, new { device_install_id = device, computer_name = Environment.MachineName, os_version = Environment.OSVersion.VersionString, app_version = ClientEnvironment.Version, business_mode = ClientEnvironment.BusinessMode }, ct);
        // Only a JSON object counts as a valid registration result; an array or a bare value is
        // rejected.
        if (value.ValueKind != JsonValueKind.Object) throw Wire.Invalid();
        return value;
    }
    public Task<JsonElement> Authenticate(string code, string credential, string? candidate, CancellationToken ct) =>
        Send("desktop/auth-callback", credential, new { code, credential_candidate_id = candidate, business_mode = ClientEnvironment.BusinessMode }, ct);
    /// <summary>
    /// Because this is an expression body, the exception is thrown at the call itself rather than
    /// returned as a faulted task.
    /// </summary>
    public Task<JsonElement> LocalAuthCode(string credential, CancellationToken ct) =>
        throw new InvalidOperationException("正式版本不提供开发账号登录。");
    public Task<JsonElement> Logout(string device, string credential, CancellationToken ct) =>
        Send("desktop/logout", credential, new { device_install_id = device }, ct);
    /// <summary>
    /// With a null body, Send issues a GET.
    /// </summary>
    public Task<JsonElement> Home(string credential, CancellationToken ct) =>
        Send("priletor/client/native/home", credential, null, ct);
    public async Task<UpdateOffer?> CheckUpdate(string currentVersion, string credential, CancellationToken ct) =>
        ClientUpdateApi.Parse(await Send("desktop/v2/updates/check", credential, new { schema_version = 1, platform = "windows", architecture = "x64", current_version = currentVersion, os_version = Environment.OSVersion.Version.ToString() }, ct));
    /// <summary>
    /// Any business_mode the caller passes is replaced by the configured one, and keys are sorted
    /// ordinally. For example, {b=1, a="x y"} becomes a=x%20y&amp;b=1&amp;business_mode=…; an empty
    /// query yields business_mode alone.
    /// </summary>
    public Task<JsonElement> SettingsConsole(IReadOnlyDictionary<string, string> query, string credential, CancellationToken ct) =>
        Send($"desktop/v2/settings-console?{string.Join("&", query.Where(p => p.Key != "business_mode").Append(new("business_mode", ClientEnvironment.BusinessMode)).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"))}", credential, null, ct);
    public Task<JsonElement> SaveFloatingSettings(JsonElement payload, string credential, CancellationToken ct) =>
        Send("desktop/floating-settings", credential, payload, ct);
    public Task<JsonElement> Ticket(string device, string target, string credential, CancellationToken ct) =>
        Send("desktop/web-ticket", credential, new { device_install_id = device, target }, ct);
    /// <summary>
    /// Authenticates with the ticket and device headers instead of a bearer credential.
    /// </summary>
    public Task<JsonElement> CollectText(TextCapture capture, string device, string ticket, CancellationToken ct) =>
        Send("priletor/v2/workbench/inbox/items", null, capture.Body, ct, ticket, device);
    public async Task<WelvoroBatch> Batch(object request, string requestId, string credential, CancellationToken ct)
    {
        var batch = new WelvoroBatch(await Send("priletor/client/native/batch", credential, request, ct));
        // Batches flagged as independent are rejected after validation against the request id.
        batch.Validate(requestId); if (batch.IsIndependent) throw Wire.Invalid(); return batch;
    }
    public async Task Progress(WelvoroProgress request, string credential, CancellationToken ct)
    {
        var data = await Send("desktop/v2/welvoro/progress", credential, request, ct);
        // The server must echo the report id and progress sequence under schema 2 and must include
        // server_time, or the response is treated as invalid.
        if (Wire.Number(data, "schema_version") != 2 || Wire.Text(data, "report_id") != request.ReportId ||
            Wire.Number(data, "accepted_progress_sequence") != request.ProgressSequence || Wire.Get(data, "server_time").ValueKind == JsonValueKind.Undefined)
            throw Wire.Invalid();
    }
    private async Task<JsonElement> Send(string path, string? credential, object? body, CancellationToken ct, string? ticket = null, string? device = null)
    {
        ct.ThrowIfCancellationRequested();
        var contentRead = path == "priletor/client/native/batch";
        // While a 429 back-off for the same credential is still running, the batch call fails
        // locally with no network request. A null credential matches a stored null.
        if (contentRead && credential == _contentRetryCredential && DateTimeOffset.UtcNow < _contentRetryAt)
            throw new ApiException(429, "PRILETOR_CONTENT_RATE_LIMITED", _contentRetryAt);
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        request.Headers.Add("X-PrileTor-Client", "RFWin");
        if (credential is not null) request.Headers.Authorization = new("Bearer", credential);
        if (ticket is not null) request.Headers.Add("X-PrileTor-Ticket", ticket);
        if (device is not null) request.Headers.Add("X-Device-Id", device);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Wire.Json), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct); }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested) { throw new TimeoutException("学习请求超时。", ex); }
        using (response)
        {
            ct.ThrowIfCancellationRequested();
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) throw new ApiException(401, null, null);
            DateTimeOffset? retryAt = null;
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                var observed = DateTimeOffset.UtcNow;
                // Retry-After may give an absolute date or a delta, and 60 seconds is used when it
                // is absent. For example, a delta of 30 seconds gives now + 30 s.
                retryAt = response.Headers.RetryAfter?.Date ?? observed.Add(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60));
                // A Retry-After date already in the past still yields a one-second back-off.
                if (retryAt <= observed) retryAt = observed.AddSeconds(1);
                // For the same credential the stored retry time only moves later, never earlier; a
                // new credential replaces it outright.
                if (contentRead && (_contentRetryCredential != credential || retryAt > _contentRetryAt))
                {
                    _contentRetryAt = retryAt.Value;
                }
                if (contentRead) _contentRetryCredential = credential;
            }
            JsonDocument document;
            // A body that is not JSON becomes an ApiException on error statuses, but on a success
            // status the JsonException propagates.
            try { document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct)); }
            catch (JsonException) when (!response.IsSuccessStatusCode) { throw new ApiException((int)response.StatusCode, null, retryAt); }
            using (document)
            {
                var root = document.RootElement;
                try { Wire.UniqueFields(root); }
                catch (JsonException) when (!response.IsSuccessStatusCode) { throw new ApiException((int)response.StatusCode, null, retryAt); }
                var status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    var envelopeStatus = Wire.Get(root, "status");
                    // On HTTP success, a numeric envelope status overrides the HTTP code. For
                    // example, HTTP 200 with "status": 403 is reported as error 403.
                    if (envelopeStatus.ValueKind == JsonValueKind.Number && envelopeStatus.TryGetInt32(out var value)) status = value;
                }
                if (!response.IsSuccessStatusCode || status is < 200 or > 299 || Wire.Get(root, "ok").ValueKind == JsonValueKind.False)
                {
                    var errorData = Wire.Get(root, "data");
                    // The error code is the first string found, checked at the top level first and
                    // then inside data.
                    var code = new[] { Wire.Get(root, "code"), Wire.Get(root, "error_code"), Wire.Get(errorData, "code"), Wire.Get(errorData, "error_code"), Wire.Get(errorData, "reason_code") }.FirstOrDefault(v => v.ValueKind == JsonValueKind.String);
                    throw new ApiException(status, code.ValueKind == JsonValueKind.String ? code.GetString() : null, retryAt);
                }
                var data = Wire.Get(root, "data");
                // Elements are cloned because the JsonDocument is disposed on return; if data is
                // absent or null, the whole root is returned.
                return data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? root.Clone() : data.Clone();
            }
        }
    }
    public void Dispose() => _http.Dispose();
}
