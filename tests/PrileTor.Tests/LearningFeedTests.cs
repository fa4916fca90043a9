using System.IO;
using System.Net.Http;
using System.Text.Json;
using PrileTor.Stubs;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Tests;

/// <summary>
/// The learning jobs through LearningFeed and PrileTorApiClient against the backend stand-in.
/// SessionStore's protection runs only on Windows, so the feed gets save and load delegates that
/// keep the session as the JSON the store would write.
/// </summary>
public sealed class LearningFeedTests : IDisposable
{
    /// <summary>
    /// The batch endpoint whose request count shows when the feed asked the backend for words.
    /// </summary>
    private const string Batches = "priletor/client/native/batch";
    private readonly BackendStub _backend = new();
    /// <summary>
    /// Cursor saves run on the background writer while the test reads on its own thread, so both
    /// sides take this lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<LearningFeed> _feeds = [];
    private string? _stored;
    private bool _failSaves;
    private bool _offline;

    private LearningFeed Feed()
    {
        // Cursor and full saves land in the same stored JSON, so Load sees whichever was written
        // last.
        var feed = new LearningFeed(new PrileTorApiClient(new Network(_backend, () => _offline)), saveCursor: Store, save: Store, load: Load);
        _feeds.Add(feed);
        return feed;
    }

    private void Store(DesktopSession session)
    {
        // With _failSaves set, a save throws in place of writing, as an unwritable state file
        // would.
        lock (_gate) _stored = _failSaves ? throw new IOException("State 不可写") : JsonSerializer.Serialize(session, Wire.Json);
    }

    private DesktopSession Load()
    {
        // Nothing stored yet loads as a fresh session.
        lock (_gate) return _stored is null ? new() : JsonSerializer.Deserialize<DesktopSession>(_stored, Wire.Json)!;
    }

    public void Dispose() => _feeds.ForEach(feed => feed.Dispose());

    /// <summary>Hands requests to the backend stand-in, or fails them as a dropped connection does.</summary>
    private sealed class Network(HttpMessageHandler backend, Func<bool> offline) : DelegatingHandler(backend)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            offline() ? throw new HttpRequestException("网络不可用") : base.SendAsync(request, cancellationToken);
    }

    /// <summary>A member "ann" with five words, signed in; the bootstrap batch holds only the first.</summary>
    private async Task<LearningFeed> SignedInMember(params string[] words)
    {
        _backend.SetSelection("ann", "四级词汇", words.Length > 0 ? words : ["apple", "banana", "cherry", "date", "elder"]);
        _backend.GrantMembership("ann");
        var feed = Feed();
        await feed.Initialize(false);
        await feed.Authenticate(_backend.IssueSignInCode("ann"), false);
        return feed;
    }

    [Fact]
    public async Task FirstStartShowsTheDemoAndItsHomeData()
    {
        var feed = Feed();
        await feed.Initialize(false);

        Assert.True(feed.IsLocalDemo && feed.ContentReady);
        Assert.False(feed.HasCredential);
        Assert.Equal("resilient", feed.Display.Word);
        var home = await feed.Home(paused: true);
        Assert.False(home["account"]!["signed_in"]!.GetValue<bool>());
        // The home data's current item is the item the feed shows.
        Assert.Equal(feed.CurrentItemId, home["playback"]!["current_item"]!["item_id"]!.GetValue<string>());
        Assert.True(home["playback"]!["paused"]!.GetValue<bool>());
        // Moving past the last demo word starts the demo over, without asking the backend. Each demo
        // word is spoken from its clip in the client's embedded bank.
        for (var i = 0; i < 5; i++)
        {
            var resource = feed.Display.PronunciationAudioResource;
            Assert.True(feed.Display.CanPronounce, feed.Display.Word);
            using (var clip = typeof(LearningFeed).Assembly.GetManifestResourceStream(resource!))
                Assert.True(clip is { Length: > 0 }, resource);
            await feed.Move(false, false, false, CancellationToken.None);
        }
        Assert.Equal("resilient", feed.Display.Word);
        // No batch was requested at any point of the demo.
        Assert.Equal(0, _backend.Requests(Batches));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SignInShowsTheAccountsWordsOnlyWithMembership(bool member)
    {
        _backend.SetSelection("ann", "四级词汇", "apple", "banana");
        if (member) _backend.GrantMembership("ann");
        var feed = Feed();
        await feed.Initialize(false);

        await feed.Authenticate(_backend.IssueSignInCode("ann"), false);

        Assert.True(feed.HasCredential && feed.ContentReady);
        Assert.Null(feed.LastFailure);
        // A signed-in non-member keeps the credential but stays on the demo words.
        Assert.Equal(!member, feed.IsLocalDemo);
        Assert.Equal(member ? "apple" : "resilient", feed.Display.Word);
        var home = await feed.Home(paused: false);
        Assert.Equal("ready", feed.SyncState);
        Assert.True(home["account"]!["signed_in"]!.GetValue<bool>());
        Assert.Equal(member ? "四级词汇" : "体验词表", home["selection"]!["title"]!.GetValue<string>());
        Assert.Equal(feed.Display.Word, home["playback"]!["current_item"]!["title"]!.GetValue<string>());
    }

    [Fact]
    public async Task AHomeQueryWithoutANetworkLeavesTheSyncStateBlocked()
    {
        var feed = await SignedInMember();
        _offline = true;

        await Assert.ThrowsAsync<HttpRequestException>(() => feed.Home(paused: false));
        // A failed home query leaves the sync state "blocked".
        Assert.Equal("blocked", feed.SyncState);
    }

    [Fact]
    public async Task AnUnknownSignInCodeKeepsTheAnonymousSessionOnTheDemo()
    {
        var feed = Feed();
        await feed.Initialize(false);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => feed.Authenticate("not-issued", false));
        // The 401 from the backend arrives wrapped in an InvalidOperationException.
        Assert.Equal(401, Assert.IsType<ApiException>(error.InnerException).Status);
        await feed.Refresh(false);

        // The anonymous credential is asked to sign in for content, so the demo stays.
        Assert.True(feed.HasCredential && feed.IsLocalDemo && feed.ContentReady);
        Assert.Null(feed.LastFailure);
    }

    [Fact]
    public async Task NextPreviousAndTheRefillAtTheEndOfABatch()
    {
        // With batches of three, the second batch holds banana, cherry and date, so the refill
        // counts below follow from it.
        _backend.BatchSize = 3;
        var feed = await SignedInMember();
        Assert.Equal("apple", feed.Display.Word);

        // The manual move as AppRuntime calls it: at the last index it fetches the next batch.
        await feed.Move(false, false, false, CancellationToken.None);
        Assert.Equal("banana", feed.Display.Word);
        // Two requests: the first batch at sign-in and this refill.
        Assert.Equal(2, _backend.Requests(Batches));
        // Automatic moves refill only once every item of the batch has been shown.
        await feed.Move(false, true, false);
        await feed.Move(false, true, false);
        Assert.Equal("date", feed.Display.Word);
        Assert.Equal(2, _backend.Requests(Batches));
        await feed.Move(false, true, false);
        Assert.Equal("elder", feed.Display.Word);
        Assert.Equal(3, _backend.Requests(Batches));
        // Previous from the first item wraps to the last of the batch.
        await feed.Move(true, false, false, CancellationToken.None);
        Assert.Equal("banana", feed.Display.Word);

        // A restart picks up the saved cursor without asking for a batch.
        await feed.WhenCursorSaved();
        var restarted = Feed();
        await restarted.Initialize(false);
        Assert.Equal("banana", restarted.Display.Word);
        Assert.Equal(3, _backend.Requests(Batches));
    }

    [Fact]
    public async Task ReplayFetchesARecentWordAndRefusesOthers()
    {
        var feed = await SignedInMember();
        await feed.Move(false, false, false, CancellationToken.None);
        await feed.Move(false, false, false, CancellationToken.None);
        var apple = _backend.ItemIdOf("ann", "apple")!;

        await feed.ReplayRecentWord(apple);

        Assert.Equal(apple, feed.CurrentItemId);
        Assert.Equal("apple", feed.Display.Word);
        // elder has not been shown yet, so it is not a recent word and the replay is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => feed.ReplayRecentWord(_backend.ItemIdOf("ann", "elder")!));
    }

    [Fact]
    public async Task SyncPositionReportsEachRequestOnceAndTheBackendAcknowledges()
    {
        var feed = await SignedInMember();
        await feed.Move(false, false, false, CancellationToken.None);
        var request = Guid.NewGuid().ToString();

        await feed.SyncPosition(request);
        await feed.WhenCursorSaved();

        var report = _backend.ReportedPosition("ann")!;
        Assert.Equal((request, feed.CurrentItemId), (report.ReportId, report.ItemId));
        // The report carries the same sequence as the cursor saved with it.
        Assert.Equal(Load().ProgressSequence, report.Sequence);
        Assert.Null(feed.LastFailure);
        Assert.Equal("ready", feed.SyncState);
        // The same request id is not reported a second time.
        await feed.Move(false, false, false, CancellationToken.None);
        await feed.SyncPosition(request);
        Assert.Equal(report, _backend.ReportedPosition("ann"));
        // The second call for the same id sent no request, even though the position had moved.
        Assert.Equal(1, _backend.Requests("desktop/v2/welvoro/progress"));
    }

    [Fact]
    public async Task LogoutSignsOutToTheDemoAndEndsTheCredential()
    {
        var feed = await SignedInMember();

        Assert.True(await feed.Logout());

        // Logout returns the feed to the demo and requires an explicit sign-in from then on.
        Assert.True(feed.RequiresExplicitLogin && feed.IsLocalDemo && feed.ContentReady);
        Assert.False(feed.HasCredential);
        Assert.Equal("resilient", feed.Display.Word);
        // The credential is also removed from the stored session, not only from memory.
        Assert.Null(Load().Credential);
        Assert.True(Load().RequiresExplicitLogin);
        Assert.Equal(1, _backend.Requests("desktop/logout"));
    }

    [Fact]
    public async Task ARevokedCredentialSignsOutWithTheDemo()
    {
        var feed = await SignedInMember();
        _backend.RevokeCredentials("ann");

        var error = await Assert.ThrowsAsync<ApiException>(() => feed.Move(false, false, false, CancellationToken.None));

        Assert.Equal(401, error.Status);
        // The failure the caller sees is the same instance kept as LastFailure.
        Assert.Same(error, feed.LastFailure);
        Assert.True(feed.RequiresExplicitLogin && feed.IsLocalDemo && feed.ContentReady);
        Assert.False(feed.HasCredential);
        Assert.Equal("resilient", feed.Display.Word);
        Assert.Null(Load().Credential);
    }

    [Fact]
    public async Task ARevokedCredentialThatCannotBeClearedLocallyStillStopsShowingTheAccount()
    {
        var feed = await SignedInMember();
        _backend.RevokeCredentials("ann");
        _failSaves = true;

        // The backend's rejection could not be saved away, yet the feed still drops to the demo.
        var error = await Assert.ThrowsAsync<LearningIsolationException>(() => feed.Move(false, false, false, CancellationToken.None));

        // The isolation failure is an IOException carrying the 401 as its rejection.
        Assert.IsAssignableFrom<IOException>(error);
        Assert.Equal(401, error.Rejection.Status);
        Assert.Same(error, feed.LastFailure);
        Assert.True(feed.IsLocalDemo);
        Assert.Equal("resilient", feed.Display.Word);
    }

    [Fact]
    public async Task ARateLimitIsHeldUntilItsRetryAfter()
    {
        var feed = await SignedInMember();
        _backend.RateLimitNextBatch(TimeSpan.FromSeconds(1));

        var limited = await Assert.ThrowsAsync<ApiException>(() => feed.Move(false, false, false, CancellationToken.None));
        Assert.Equal(429, limited.Status);
        // A retry of 1 second leaves between 200 ms and 1 s by the time the error is caught.
        Assert.InRange(limited.RetryAt!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1));
        var sent = _backend.Requests(Batches);
        // Until then the client does not ask again, and the word already shown stays.
        await Assert.ThrowsAsync<ApiException>(() => feed.Move(false, false, false, CancellationToken.None));
        // The held limit fails the move without sending a request.
        Assert.Equal(sent, _backend.Requests(Batches));
        Assert.Equal("apple", feed.Display.Word);

        // Waits until the retry time has passed, plus 50 ms of margin.
        await Task.Delay(limited.RetryAt.Value - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(50));
        await feed.Move(false, false, false, CancellationToken.None);
        Assert.Equal("banana", feed.Display.Word);
    }

    [Fact]
    public async Task AChangedSelectionStartsOverFromTheNewSelection()
    {
        var feed = await SignedInMember();
        _backend.SetSelection("ann", "六级词汇", "zeal", "yield");

        await feed.Move(false, false, false, CancellationToken.None);

        Assert.Equal("zeal", feed.Display.Word);
        // The path shows only the new selection, none of the old one.
        Assert.Equal(new[] { "六级词汇" }, feed.CurrentPathTitles);
    }

    [Fact]
    public async Task AMemberWithoutASelectionIsAskedToChooseOne()
    {
        _backend.GrantMembership("ann");
        var feed = Feed();
        await feed.Initialize(false);

        var error = await Assert.ThrowsAsync<ApiException>(() => feed.Authenticate(_backend.IssueSignInCode("ann"), false));

        Assert.Equal((409, "WELVORO_SELECTION_REQUIRED"), (error.Status, error.Code));
        // The credential is kept, but no content is ready until a selection is made.
        Assert.True(feed.HasCredential);
        Assert.False(feed.ContentReady);
    }

    [Theory]
    [InlineData(408, true)]
    [InlineData(429, true)]
    [InlineData(500, true)]
    [InlineData(503, true)]
    [InlineData(400, false)]
    [InlineData(401, false)]
    [InlineData(403, false)]
    [InlineData(409, false)]
    public void OnlyTimeoutsRateLimitsAndServerErrorsAreTransient(int status, bool transient)
    {
        Assert.Equal(transient, ApiException.IsTransient(new ApiException(status, null, null)));
        // Dropped connections and timeouts are transient whatever the status. A JSON error is
        // never transient.
        Assert.True(ApiException.IsTransient(new HttpRequestException()));
        Assert.True(ApiException.IsTransient(new TimeoutException()));
        Assert.False(ApiException.IsTransient(new JsonException()));
    }
}
