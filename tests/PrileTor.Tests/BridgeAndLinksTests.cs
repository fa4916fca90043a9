using System.Reflection;
using System.Text.Json;
using WELVORO.Windows.Models;
using WELVORO.Windows.Native;
using WELVORO.Windows.Services;
using WELVORO.Windows.Web;

namespace WELVORO.Windows.Tests;

/// <summary>
/// The parts of the page bridge and the desktop links that run without WPF: the home failure
/// envelope, the settings sent to the page, envelope rejection, start arguments and link parsing.
/// </summary>
public sealed class BridgeAndLinksTests
{
    private const string Guid1 = "0f8fad5b-d9cb-469f-a165-70867728950e";

    /// <summary>
    /// Checks that the envelope type is "result" and returns a clone. Without the clone, the
    /// element would not outlive the disposed document.
    /// </summary>
    private static JsonElement Result(string json)
    {
        using var document = JsonDocument.Parse(json);
        Assert.Equal("result", document.RootElement.GetProperty("type").GetString());
        return document.RootElement.GetProperty("result").Clone();
    }

    [Fact]
    public void HomeFailureMapsA401ToCredentialInvalidWithTheGenericMessage()
    {
        // A 401 becomes DESKTOP_CREDENTIAL_INVALID whatever code the server sent.
        var json = SettingsBridge.HomeFailure("r1", new ApiException(401, "SOMETHING_ELSE", null));
        var result = Result(json);
        Assert.Equal("r1", JsonDocument.Parse(json).RootElement.GetProperty("requestId").GetString());
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("DESKTOP_CREDENTIAL_INVALID", result.GetProperty("code").GetString());
        Assert.Equal("首页数据暂时无法读取，请稍后重试。", result.GetProperty("message").GetString());
    }

    [Theory]
    [InlineData("WELVORO_SELECTION_REQUIRED", "WELVORO_SELECTION_REQUIRED")]
    [InlineData("lower_case", null)]
    [InlineData("HAS-DASH", null)]
    public void HomeFailurePassesOnlyCanonicalCodes(string code, string? expected)
    {
        var result = Result(SettingsBridge.HomeFailure("r", new ApiException(409, code, null)));
        Assert.Equal(expected, result.GetProperty("code").GetString());
        // 81 characters is dropped even though each one is a canonical upper-case letter.
        var tooLong = Result(SettingsBridge.HomeFailure("r", new ApiException(409, new string('A', 81), null)));
        Assert.Equal(JsonValueKind.Null, tooLong.GetProperty("code").ValueKind);
    }

    [Fact]
    public void HomeFailureReadsTheRejectionInsideAnIsolationFailureAndNothingFromOtherErrors()
    {
        // The code is read from the ApiException wrapped in the isolation failure; the IOException
        // beside it adds nothing.
        var isolated = Result(SettingsBridge.HomeFailure("r", new LearningIsolationException(new ApiException(401, null, null), new IOException())));
        Assert.Equal("DESKTOP_CREDENTIAL_INVALID", isolated.GetProperty("code").GetString());
        var other = Result(SettingsBridge.HomeFailure("r", new IOException("disk")));
        Assert.Equal(JsonValueKind.Null, other.GetProperty("code").ValueKind);
        Assert.Equal("首页数据暂时无法读取，请稍后重试。", other.GetProperty("message").GetString());
        // A non-API error is neither given a code nor marked retryable.
        Assert.False(other.GetProperty("retryable").GetBoolean());
    }

    [Fact]
    public void HomeFailureMarksTransientErrorsRetryableAndGivesMembershipItsOwnMessage()
    {
        Assert.True(Result(SettingsBridge.HomeFailure("r", new ApiException(503, null, null))).GetProperty("retryable").GetBoolean());
        var membership = Result(SettingsBridge.HomeFailure("r", new ApiException(403, ApiException.MembershipRequired, null)));
        // A membership failure carries an empty message and keeps its own code.
        Assert.Equal("", membership.GetProperty("message").GetString());
        Assert.Equal(ApiException.MembershipRequired, membership.GetProperty("code").GetString());
        Assert.False(membership.GetProperty("retryable").GetBoolean());
    }

    /// <summary>
    /// Schema 8 strips all three fields. shake_sensitivity and follow_degree_visible are present by
    /// schema 10, and hide_all_on_bottom_left_corner only at 11.
    /// </summary>
    [Theory]
    [InlineData(8, new string[0], new[] { "shake_sensitivity", "follow_degree_visible", "hide_all_on_bottom_left_corner" })]
    [InlineData(10, new[] { "shake_sensitivity", "follow_degree_visible" }, new[] { "hide_all_on_bottom_left_corner" })]
    [InlineData(11, new[] { "shake_sensitivity", "follow_degree_visible", "hide_all_on_bottom_left_corner" }, new string[0])]
    public void WireSettingsStripsTheFieldsNewerThanThePageSchema(int schema, string[] kept, string[] stripped)
    {
        // The runtime is null; building the wire settings and rejecting envelopes never touch it.
        var bridge = new SettingsBridge(null!);
        // The page's schema is remembered only by a settings apply, which needs the whole runtime;
        // a new bridge starts at 8, the others are set as that apply would set them.
        if (schema != 8) typeof(SettingsBridge).GetField("_settingsSchema", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(bridge, schema);
        var wire = bridge.WireSettings(new ClientSettings());
        Assert.Equal(schema, wire.GetProperty("schema_version").GetInt32());
        Assert.True(wire.TryGetProperty("interval_seconds", out _));
        Assert.All(kept, name => Assert.True(wire.TryGetProperty(name, out _), name));
        Assert.All(stripped, name => Assert.False(wire.TryGetProperty(name, out _), name));
        // A reset returns the bridge to schema 8.
        bridge.ResetSettingsSchema();
        Assert.Equal(8, bridge.WireSettings(new ClientSettings()).GetProperty("schema_version").GetInt32());
    }

    /// <summary>
    /// No reply is given for unparseable JSON, an unexpected member, a payload the type does not
    /// take, or an unknown type.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"type\":\"ready\",\"requestId\":\"1\",\"extra\":1}")]
    [InlineData("{\"type\":\"ready\",\"requestId\":\"1\",\"payload\":{\"x\":1}}")]
    [InlineData("{\"type\":\"noSuchRequest\",\"requestId\":\"1\"}")]
    public async Task HandleGivesNoReplyToMalformedOrUnknownRequests(string request)
        => Assert.Null(await new SettingsBridge(null!).Handle(request));

    [Fact]
    public void ParseTakesNoArgumentsAsOpenAndOneKnownLinkAsLink()
    {
        // No arguments means "open", and exactly one recognised desktop link means "link". Any
        // other scheme or a second argument throws.
        Assert.Equal(new ActivationRequest("open", null), ActivationRequest.Parse([]));
        Assert.Equal(new ActivationRequest("link", "priletor://welvoro/start"), ActivationRequest.Parse(["priletor://welvoro/start"]));
        Assert.Throws<ArgumentException>(() => ActivationRequest.Parse(["https://www.learning.example/c/"]));
        Assert.Throws<ArgumentException>(() => ActivationRequest.Parse(["priletor://welvoro/start", "priletor://welvoro/start"]));
    }

    /// <summary>
    /// "open" must have no link, and "link" must have a recognised one: stop is not among them, and
    /// other actions are invalid.
    /// </summary>
    [Theory]
    [InlineData("open", null, true)]
    [InlineData("open", "priletor://welvoro/start", false)]
    [InlineData("link", null, false)]
    [InlineData("link", "priletor://auth-callback?code=abc", true)]
    [InlineData("link", "priletor://welvoro/stop", false)]
    [InlineData("close", null, false)]
    public void IsValidRepeatsTheChecksForPipeRequests(string action, string? link, bool valid)
        => Assert.Equal(valid, new ActivationRequest(action, link).IsValid);

    /// <summary>
    /// A sync-position link needs v=1 and a lower-case, hyphenated request id without braces, and
    /// no other parameters. activate=1 is optional, and parameter order is free.
    /// </summary>
    [Theory]
    [InlineData("priletor://welvoro/sync-position?v=1&request_id=" + Guid1, Guid1, false)]
    [InlineData("priletor://welvoro/sync-position?request_id=" + Guid1 + "&v=1&activate=1", Guid1, true)]
    [InlineData("priletor://welvoro/sync-position?request_id=" + Guid1, null, false)]
    [InlineData("priletor://welvoro/sync-position?v=1&request_id=" + Guid1 + "&other=1", null, false)]
    [InlineData("priletor://welvoro/sync-position?v=1&request_id=0F8FAD5B-D9CB-469F-A165-70867728950E", null, false)]
    [InlineData("priletor://welvoro/sync-position?v=1&request_id={" + Guid1 + "}", null, false)]
    public void SyncPositionLinksNeedVersionOneAndACanonicalRequestId(string link, string? id, bool activates)
    {
        Assert.Equal(id, DesktopLinks.SyncPositionRequestId(link));
        if (id is not null) Assert.Equal(activates, DesktopLinks.ActivatesClient(link));
    }

    /// <summary>
    /// Allowed pages are https only, with no user info, on the two product hosts and listed paths.
    /// position_request_id is accepted on connect and client pages only, and a fragment rejects the
    /// page.
    /// </summary>
    [Theory]
    [InlineData("https://www.learning.example/c/", true)]
    [InlineData("https://www.learning-cn.example/c/member", true)]
    [InlineData("https://www.learning.example/c/abcdefghij0123456789", true)]
    [InlineData("https://www.learning.example/c/connect?connect=desktop", true)]
    [InlineData("https://www.learning.example/c/connect?connect=desktop&position_request_id=" + Guid1, true)]
    [InlineData("https://www.learning.example/c/client/catalog?position_request_id=" + Guid1, true)]
    [InlineData("https://www.learning.example/c/catalog?position_request_id=" + Guid1, false)]
    [InlineData("https://www.learning.example/c/connect?connect=desktop&position_request_id=nope", false)]
    [InlineData("https://www.learning.example/c/catalog#top", false)]
    [InlineData("https://www.learning.example/c/admin", false)]
    [InlineData("http://www.learning.example/c/", false)]
    [InlineData("https://user@www.learning.example/c/", false)]
    [InlineData("https://elsewhere.example/c/", false)]
    public void BusinessPagesAreTheProductPathsWithTheirOwnQueries(string address, bool allowed)
        => Assert.Equal(allowed, DesktopLinks.IsBusinessPage(address));

    /// <summary>
    /// The code is percent-decoded and must be non-empty with no control characters. Only code and
    /// position_request_id may appear, with no fragment, and auth-callback must be the host rather
    /// than a path.
    /// </summary>
    [Theory]
    [InlineData("priletor://auth-callback?code=abc%20def", "abc def", null)]
    [InlineData("priletor://auth-callback?code=abc&position_request_id=" + Guid1, "abc", Guid1)]
    [InlineData("priletor://auth-callback?code=abc&state=1", null, null)]
    [InlineData("priletor://auth-callback?code=abc&position_request_id=" + Guid1 + "&x=1", null, null)]
    [InlineData("priletor://auth-callback?code=%0A", null, null)]
    [InlineData("priletor://auth-callback?code=", null, null)]
    [InlineData("priletor://auth-callback?code=abc#x", null, null)]
    [InlineData("priletor://welvoro/auth-callback?code=abc", null, null)]
    public void AuthCallbacksCarryOneCodeAndOptionallyOnePosition(string link, string? code, string? position)
    {
        Assert.Equal(code, DesktopLinks.AuthCode(link));
        Assert.Equal(position, DesktopLinks.AuthPositionRequestId(link));
    }

    /// <summary>
    /// The scheme and host match without regard to case, but the path must match exactly, with no
    /// trailing slash or query.
    /// </summary>
    [Theory]
    [InlineData("priletor://welvoro/start", true)]
    [InlineData("PRILETOR://WELVORO/start", true)]
    [InlineData("priletor://welvoro/START", false)]
    [InlineData("priletor://welvoro/start/", false)]
    [InlineData("priletor://welvoro/start?x=1", false)]
    public void StartIsOneExactLink(string link, bool start) => Assert.Equal(start, DesktopLinks.IsStart(link));
}
