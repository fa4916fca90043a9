using System.Text.Json;
using PrileTor.Stubs;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Services;
using WELVORO.Windows.Updates;

namespace WELVORO.Windows.Tests;

/// <summary>
/// The update coordinator as AppRuntime joins it: offers parsed from what the backend stand-in
/// publishes, a real preferences file, and the installer's call as the coordinator makes it (the
/// installer itself starts a Windows program).
/// </summary>
public sealed class ClientUpdateTests : IDisposable
{
    private const string Newer = "6.20261215.1";
    /// <summary>
    /// A 64-character hex string in the form an offer's hash takes.
    /// </summary>
    private static readonly string Hash = new('a', 64);
    private readonly BackendStub _backend = new();
    private readonly PrileTorApiClient _api;
    private readonly string _folder = Directory.CreateTempSubdirectory("priletor-updates-").FullName;
    private readonly List<UpdateOffer> _installed = [];
    private readonly List<UpdateOffer> _offered = [];
    /// <summary>
    /// Each test may swap the installer; by default it completes at once.
    /// </summary>
    private Func<UpdateOffer, Action<UpdateDownloadProgress>, Task> _installer = (_, _) => Task.CompletedTask;

    public ClientUpdateTests() => _api = new PrileTorApiClient(_backend);

    public void Dispose()
    {
        _api.Dispose();
        Directory.Delete(_folder, true);
    }

    private string PreferencesFile => Path.Combine(_folder, "update-preferences.json");

    /// <summary>
    /// The file name is escaped into the path. Re-signing changes only the sign parameter and
    /// leaves the address otherwise the same.
    /// </summary>
    private static string Url(string version, string sign = "0123456789abcdef0123456789abcdef") =>
        $"https://download.vendor.example/desktop/releases/windows/x64/{version}/{Uri.EscapeDataString("如影随形背单词")}-v{version}-win.zip?sign={sign}&t=1765000000";

    private ClientUpdateCoordinator Coordinator()
    {
        // Signed out, as LearningFeed.CheckClientUpdate asks before any sign-in.
        var updates = new ClientUpdateCoordinator(ClientEnvironment.Version, () => "learner",
            (version, cancellation) => _api.CheckUpdate(version, null!, cancellation),
            (offer, progress, _) => { _installed.Add(offer); return _installer(offer, progress); },
            new ClientUpdateStateStore(PreferencesFile));
        // Collects the offers raised by automatic checks only.
        updates.AutomaticUpdateAvailable += _offered.Add;
        return updates;
    }

    /// <summary>
    /// The starter's own return is ignored; the state is read after the pending operation settles.
    /// </summary>
    private static async Task<ClientUpdateSnapshot> Settle(ClientUpdateCoordinator updates, Func<ClientUpdateCoordinator, ClientUpdateSnapshot> start)
    {
        start(updates);
        await updates.PendingOperation;
        return updates.Read();
    }

    [Fact]
    public async Task AutomaticCheckOffersThePublishedUpdateToThePage()
    {
        _backend.PublishUpdate(Newer, Url(Newer), 4096, Hash);
        using var updates = Coordinator();

        // CheckDue is the automatic check, the one that raises AutomaticUpdateAvailable.
        var snapshot = await Settle(updates, u => u.CheckDue());

        Assert.Equal(("available", Newer, 4096L, false), (snapshot.State, snapshot.TargetVersion, snapshot.TotalBytes, snapshot.Ignored));
        Assert.Equal(new UpdateOffer(Newer, new Uri(Url(Newer)), 4096, Hash), Assert.Single(_offered));
        // The bridge serializes its result with default options; the page reads camelCase names.
        using var page = JsonDocument.Parse(JsonSerializer.Serialize(snapshot));
        Assert.Equal(Newer, page.RootElement.GetProperty("targetVersion").GetString());
        Assert.Equal(4096, page.RootElement.GetProperty("totalBytes").GetInt64());
    }

    [Theory]
    [InlineData("6.20261214.1")]
    [InlineData("6.20261213.9")]
    public async Task AnEqualOrOlderReleaseIsLatest(string version)
    {
        // The first row is the release this build carries (Directory.Build.props).
        Assert.Equal("6.20261214.1", ClientEnvironment.Version);
        _backend.PublishUpdate(version, Url(version), 4096, Hash);
        using var updates = Coordinator();

        // An equal or older release reports "latest" with an empty target version.
        var snapshot = await Settle(updates, u => u.Check());

        Assert.Equal(("latest", ""), (snapshot.State, snapshot.TargetVersion));
    }

    [Fact]
    public async Task ADismissIsRememberedByANewStoreOnTheSameFile()
    {
        _backend.PublishUpdate(Newer, Url(Newer), 4096, Hash);
        using (var first = Coordinator())
        {
            await Settle(first, u => u.Check());
            // The dismissal is written to the preferences file before the snapshot returns.
            Assert.True((await first.DismissAndWait()).Ignored);
        }
        using var next = Coordinator();

        var snapshot = await Settle(next, u => u.CheckDue());

        Assert.Equal(("available", true), (snapshot.State, snapshot.Ignored));
        // A remembered dismissal still shows the offer as available, but raises no automatic
        // offer.
        Assert.Empty(_offered);
    }

    [Theory]
    [InlineData("{\"ignored_versions\": [")]
    [InlineData("{\"ignored_versions\": 6}")]
    public async Task UnreadablePreferencesTurnAutomaticOffersOffButLeaveManualChecks(string content)
    {
        _backend.PublishUpdate(Newer, Url(Newer), 4096, Hash);
        File.WriteAllText(PreferencesFile, content);
        using var updates = Coordinator();
        // An unreadable file puts the coordinator in "error" before any check runs.
        Assert.Equal("error", updates.Read().State);

        // Automatic checks still find the update but stay silent when the dismissals cannot be
        // read.
        Assert.Equal("available", (await Settle(updates, u => u.CheckDue())).State);
        Assert.Empty(_offered);
        var manual = await Settle(updates, u => u.Check());
        Assert.Equal(("available", Newer), (manual.State, manual.TargetVersion));
        // The dismissal can't be remembered, and the file is kept as it was.
        Assert.Equal("error", (await updates.DismissAndWait()).State);
        Assert.Equal(content, File.ReadAllText(PreferencesFile));
    }

    [Fact]
    public async Task DownloadRechecksTheOfferAndClampsTheInstallersProgress()
    {
        _backend.PublishUpdate(Newer, Url(Newer), 4096, Hash);
        using var updates = Coordinator();
        await Settle(updates, u => u.Check());
        // A new signature alone leaves the offer the same; the installer gets the re-checked one.
        string resigned = Url(Newer, new string('b', 32));
        _backend.PublishUpdate(Newer, resigned, 4096, Hash);
        var shown = new List<long>();
        _installer = (_, progress) =>
        {
            // The reports -1, 1000 and 10000 are clamped to the 0..4096 range of the offer, giving
            // 0, 1000 and 4096.
            foreach (long bytes in new long[] { -1, 1000, 10_000 })
            {
                progress(new(bytes));
                shown.Add(updates.Read().DownloadedBytes);
            }
            return Task.CompletedTask;
        };

        var snapshot = await Settle(updates, u => u.Download());

        Assert.Equal(new Uri(resigned), Assert.Single(_installed).Url);
        Assert.Equal([0L, 1000L, 4096L], shown);
        Assert.Equal(("ready", 4096L), (snapshot.State, snapshot.DownloadedBytes));
    }

    [Fact]
    public async Task AChangedOfferIsNotInstalledUntilConfirmed()
    {
        _backend.PublishUpdate(Newer, Url(Newer), 4096, Hash);
        using var updates = Coordinator();
        await Settle(updates, u => u.Check());
        // A new size and hash make the offer a different one from the one the learner saw.
        _backend.PublishUpdate(Newer, Url(Newer), 8192, new string('c', 64));

        var snapshot = await Settle(updates, u => u.Download());

        Assert.Empty(_installed);
        // The download stops short of installing and shows the changed offer, 8192 bytes, for
        // confirmation.
        Assert.Equal(("available", 8192L), (snapshot.State, snapshot.TotalBytes));
        // Confirming installs the new offer, and an installer failure is shown to the learner.
        _installer = (_, _) => Task.FromException(new IOException("更新助手报告失败。"));
        snapshot = await Settle(updates, u => u.Download());
        Assert.Equal(8192, Assert.Single(_installed).Bytes);
        Assert.Equal("error", snapshot.State);
    }
}
