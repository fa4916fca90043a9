using System.Net.Http;

namespace WELVORO.Windows.Services;

/// <summary>A refusal from the PrileTor backend: the HTTP or envelope status, its code and, for 429, when to try again.</summary>
internal sealed class ApiException(int status, string? code, DateTimeOffset? retryAt)
    : Exception($"学习服务拒绝了请求（HTTP {status}{(code is null ? "" : "，" + code)}）。")
{
    /// <summary>The code the backend sends when the learner has no paid membership.</summary>
    public const string MembershipRequired = "PRILETOR_MEMBERSHIP_REQUIRED";

    public int Status => status;
    public string? Code => code;
    public DateTimeOffset? RetryAt => retryAt;

    /// <summary>Signed in, but the account's words need a membership; the demo is shown instead.</summary>
    public bool MembershipDenied => status == 403 && code == MembershipRequired;

    /// <summary>What recovery may retry: network failures, timeouts, 408, 429 and 5xx.</summary>
    public static bool IsTransient(Exception error) =>
        error is HttpRequestException or TimeoutException
        || error is ApiException { Status: 408 or 429 or (>= 500 and <= 599) };
}
