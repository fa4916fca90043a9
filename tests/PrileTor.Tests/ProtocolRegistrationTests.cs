using WELVORO.Windows.Services;

namespace WELVORO.Windows.Tests;

public sealed class ProtocolRegistrationTests
{
    /// <summary>
    /// The path holds spaces and non-ASCII characters, so the command must quote it and keep the
    /// characters intact.
    /// </summary>
    private const string Launcher = @"C:\Program Files\如影随形背单词\如影随形背单词.exe";
    private static readonly string Command = ProtocolRegistration.CommandFor(Launcher);

    /// <summary>Stands in for the registry: hands out the association it is given and records every call.</summary>
    private sealed class RecordingStore(ProtocolAssociation association, bool prompted) : IProtocolRegistrationStore
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Reading the flag is recorded too, so the call list shows when, and whether, the store
        /// was consulted.
        /// </summary>
        public bool WasPrompted { get { Calls.Add("WasPrompted"); return prompted; } }
        public void MarkPrompted() { Calls.Add("MarkPrompted"); prompted = true; }
        public ProtocolAssociation Read() { Calls.Add("Read"); return association; }
        public void Backup() => Calls.Add("Backup");
        public void Write(string command) => Calls.Add("Write " + command);
    }

    private static readonly ProtocolAssociation Absent = new(false, null, false, null, false, false, null);

    [Fact]
    public void AgreeingOnFirstStartBacksUpThenWritesTheLauncherCommand()
    {
        var store = new RecordingStore(Absent, prompted: false);
        var asked = 0;

        Assert.Equal(ProtocolRegistrationResult.Enabled, ProtocolRegistration.Ensure(store, Launcher, () => { asked++; return true; }));

        Assert.Equal(1, asked);
        // The command is the quoted launcher path followed by a quoted %1 placeholder.
        Assert.Equal($"\"{Launcher}\" \"%1\"", Command);
        // MarkPrompted comes before Backup and Write, so the prompt is recorded even if writing
        // the command then fails. The backup always precedes the write.
        Assert.Equal(["Read", "WasPrompted", "MarkPrompted", "Backup", "Write " + Command], store.Calls);
    }

    // The theories name their case, as the client's types are internal to the public test methods.
    private static readonly Dictionary<string, ProtocolAssociation> Associations = new()
    {
        ["absent"] = Absent,
        ["user key runs this launcher"] = new(true, Command, true, null, false, false, null),
        ["chosen ProgId runs this launcher"] = new(true, "other.exe", true, Command, true, false, "PrileTorUrl"),
        ["different command"] = new(true, "\"D:\\old\\PrileTor.exe\" \"%1\"", true, null, false, false, null),
        ["missing marker"] = new(true, Command, false, null, false, false, null),
        ["another handler"] = new(true, Command, true, Command, true, true, null),
        ["no user key, machine key runs it"] = new(false, null, false, Command, true, false, null),
        ["chosen ProgId runs something else"] = new(true, Command, true, "other.exe", true, false, "OtherApp.Url"),
        ["chosen ProgId lacks the marker"] = new(true, Command, true, Command, false, false, "PrileTorUrl"),
    };

    [Theory]
    [InlineData("user key runs this launcher", false, "AlreadyEnabled", "Read")]
    [InlineData("chosen ProgId runs this launcher", true, "AlreadyEnabled", "Read")]
    [InlineData("absent", true, "Skipped", "Read WasPrompted")]
    [InlineData("absent", false, "Declined", "Read WasPrompted MarkPrompted")]
    public void EachOutcomeTouchesOnlyWhatItMust(string association, bool prompted, string expected, string calls)
    {
        var store = new RecordingStore(Associations[association], prompted);
        var asked = 0;

        // The prompt always answers no here. Which calls follow then depends only on the
        // association and the stored flag.
        Assert.Equal(expected, ProtocolRegistration.Ensure(store, Launcher, () => { asked++; return false; }).ToString());

        Assert.Equal(calls.Split(' '), store.Calls);
        // The user is asked exactly when the outcome records the prompt, and never when already
        // prompted or already enabled.
        Assert.Equal(calls.Contains("MarkPrompted") ? 1 : 0, asked);
    }

    [Theory]
    [InlineData("different command")]
    [InlineData("missing marker")]
    [InlineData("another handler")]
    [InlineData("no user key, machine key runs it")]
    [InlineData("chosen ProgId runs something else")]
    [InlineData("chosen ProgId lacks the marker")]
    public void AnAssociationNotRunningExactlyThisLauncherIsTakenOverWhenAgreed(string association)
    {
        var store = new RecordingStore(Associations[association], prompted: false);

        Assert.Equal(ProtocolRegistrationResult.Enabled, ProtocolRegistration.Ensure(store, Launcher, () => true));

        // A takeover goes through the same prompt, backup and write as a first registration.
        Assert.Equal(["Read", "WasPrompted", "MarkPrompted", "Backup", "Write " + Command], store.Calls);
    }

    [Theory]
    [InlineData(@"C:\a""b\如影随形背单词.exe")]
    [InlineData(@"C:\100%\如影随形背单词.exe")]
    public void APathThatCannotFormACommandChangesNothing(string executable)
    {
        var store = new RecordingStore(Absent, prompted: false);

        Assert.Throws<IOException>(() => ProtocolRegistration.Ensure(store, executable, () => true));

        // The path is checked before the store is even read.
        Assert.Empty(store.Calls);
    }
}
