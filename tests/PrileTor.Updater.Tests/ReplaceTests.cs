namespace WELVORO.Windows.Updater.Tests;

using System.Text;

public class ReplaceTests : TempFolder
{
    readonly string install, stage;
    /// <summary>
    /// The old files include one the new package drops and one the user will edit. The new files
    /// add a file under a folder the old install lacks.
    /// </summary>
    readonly Dictionary<string, byte[]> oldFiles = Pkg.Files("old", "app/obsolete.dll", "app/edited.txt");
    readonly Dictionary<string, byte[]> newFiles = Pkg.Files("new", "app/lib/added.dll");
    ProgramManifest previous, incoming;

    public ReplaceTests()
    {
        install = At("install"); stage = At("stage");
        // The previous manifest names an older version, as a real install would.
        previous = Pkg.Manifest(oldFiles, "6.20261201.3");
        incoming = Pkg.Manifest(newFiles);
        Pkg.WriteTree(install, oldFiles, previous);
        // After this edit the file no longer matches the old manifest, so it counts as the user's
        // and must survive removal of obsolete files.
        File.WriteAllText(Path.Combine(install, "app/edited.txt"), "changed by the user");
        // State files belong to no manifest and must be left alone.
        Pkg.WriteTree(install, new Dictionary<string, byte[]> { ["State/words.db"] = [42] }, null);
        Pkg.WriteTree(stage, newFiles, incoming);
    }

    byte[] Installed(string path) => File.ReadAllBytes(Path.Combine(install, path));

    [Fact]
    public void Replaces_files_removes_unchanged_obsolete_ones_and_installs_manifest()
    {
        PackageSafety.ValidateDestinations(install, previous, incoming);
        PackageSafety.ReplaceFiles(install, stage, previous, incoming);

        foreach (var (path, data) in newFiles) Assert.Equal(data, Installed(path));
        Assert.False(File.Exists(Path.Combine(install, "app/obsolete.dll")));
        Assert.Equal("changed by the user", Encoding.UTF8.GetString(Installed("app/edited.txt")));
        Assert.Equal([42], Installed("State/words.db"));
        Assert.True(Program.SameManifest(incoming, PackageSafety.ReadManifest(install, Pkg.Version)));
    }

    [Fact]
    public void Failed_move_leaves_the_old_manifest_in_place()
    {
        // Listed last and absent from the stage: every other file has moved when the move fails.
        incoming = incoming with { Files = [.. incoming.Files, new("app/zz-missing.dll", 1, Pkg.Hash([1]))] };

        Assert.ThrowsAny<IOException>(() => PackageSafety.ReplaceFiles(install, stage, previous, incoming));
        Assert.Equal(newFiles["app/PrileTor.exe"], Installed("app/PrileTor.exe"));
        // Replacing the manifest comes last, so a failed move leaves the old manifest describing
        // the install.
        Assert.True(Program.SameManifest(previous, PackageSafety.ReadManifest(install)));
        // The staged manifest stays in the stage when the move fails.
        Assert.True(File.Exists(Path.Combine(stage, PackageSafety.ManifestName)));
    }

    [Theory]
    [InlineData("unmanaged-file")]   // a file the old manifest does not own sits at a new path
    [InlineData("directory")]        // a folder sits where a new file goes
    [InlineData("file-as-folder")]   // a file sits where a new folder is needed
    [InlineData("old-layout")]
    public void Refuses_destination_it_does_not_own_and_changes_nothing(string fault)
    {
        var blocked = Path.Combine(install, "app/lib/added.dll");
        switch (fault)
        {
            case "unmanaged-file": Directory.CreateDirectory(Path.GetDirectoryName(blocked)!); File.WriteAllText(blocked, "mine"); break;
            case "directory": Directory.CreateDirectory(blocked); break;
            case "file-as-folder": File.WriteAllText(Path.Combine(install, "app/lib"), "mine"); break;
            // An install with an older layout is refused outright.
            case "old-layout": previous = previous with { Layout = 0 }; break;
        }

        Assert.Throws<IOException>(() => PackageSafety.ValidateDestinations(install, previous, incoming));
        // ReplaceFiles repeats the destination checks itself rather than relying on
        // ValidateDestinations having run first.
        Assert.Throws<IOException>(() => PackageSafety.ReplaceFiles(install, stage, previous, incoming));
        Assert.Equal(oldFiles["app/PrileTor.exe"], Installed("app/PrileTor.exe"));
        Assert.True(File.Exists(Path.Combine(install, "app/obsolete.dll")));
        Assert.True(File.Exists(Path.Combine(stage, PackageSafety.ManifestName)));
    }
}
