namespace WELVORO.Windows.Updater.Tests;

using System.Text;

public class ExtractTests : TempFolder
{
    string Stage => At("stage");

    /// <summary>
    /// Entries are zipped into a package and unpacked into Stage, checked against the expected
    /// version.
    /// </summary>
    ProgramManifest Extract(IEnumerable<(string Name, byte[] Data, int Attributes)> entries) =>
        PackageSafety.Extract(Pkg.Zip(At("package.zip"), entries), Stage, Pkg.Version);

    [Fact]
    public void Unpacks_valid_package_and_returns_its_manifest()
    {
        var files = Pkg.Files("new");
        var manifest = Pkg.Manifest(files);
        var entries = Pkg.Entries(files, Pkg.Json(manifest));
        // A directory entry carrying both a Unix directory mode and the DOS directory attribute
        // must be accepted.
        entries.Insert(0, ("app/", [], Pkg.DirectoryMode | 0x10));
        entries[1] = entries[1] with { Attributes = 0 }; // archives made on Windows carry no Unix mode

        var result = Extract(entries);

        Assert.True(Program.SameManifest(manifest, result));
        foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(Stage, path)));
    }

    [Fact]
    public void Refuses_staging_folder_that_already_exists()
    {
        // An existing stage is refused rather than merged, so old leftovers cannot mix with the
        // new files.
        Directory.CreateDirectory(Stage);
        var files = Pkg.Files("new");
        Assert.Throws<IOException>(() => Extract(Pkg.Entries(files, Pkg.Json(Pkg.Manifest(files)))));
    }

    [Theory]
    [InlineData("../escape.txt", 0)]
    [InlineData("/etc/escape.txt", 0)]
    [InlineData("app\\escape.txt", 0)]
    [InlineData("C:/escape.txt", 0)]
    [InlineData("app//twice.txt", 0)]
    [InlineData("app/trailing./x.txt", 0)]
    [InlineData("app/CON", 0)]
    [InlineData("app/nul.txt", 0)]
    [InlineData("State/instance.lock", 0)]
    [InlineData("app/.git/config", 0)]
    [InlineData("app/debug.log", 0)]
    [InlineData("app/user-credentials.json", 0)]
    [InlineData("app/appsettings.Development.json", 0)]
    [InlineData("app/link.dll", 0xA1FF << 16)]          // symbolic link mode
    [InlineData("app/junction.dll", 0x400)]             // Windows reparse-point attribute
    [InlineData("app/folder/", Pkg.FileMode)]           // directory entry claiming to be a file
    [InlineData("app/data/", Pkg.DirectoryMode)]        // directory entry carrying bytes
    [InlineData("app/PrileTor.exe", Pkg.FileMode)]      // duplicate entry
    [InlineData("APP/PrileTor.exe", Pkg.FileMode)]      // duplicate differing only in case
    [InlineData("app/PrileTor.exe/inner.txt", Pkg.FileMode)] // a file used as a folder
    public void Refuses_unsafe_entry_before_writing_anything(string name, int attributes)
    {
        var files = Pkg.Files("new");
        var entries = Pkg.Entries(files, Pkg.Json(Pkg.Manifest(files)));
        entries.Add((name, [1, 2, 3], attributes));

        Assert.Throws<InvalidDataException>(() => Extract(entries));
        // No stage exists, so every entry is checked before the first write.
        Assert.False(Directory.Exists(Stage));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("null")]
    [InlineData("other-version")]
    [InlineData("bad-version")]
    [InlineData("layout")]
    [InlineData("no-layout")]
    [InlineData("incomplete")]
    [InlineData("bad-hash")]
    [InlineData("negative-bytes")]
    [InlineData("lists-itself")]
    [InlineData("listed-twice")]
    [InlineData("forbidden-path")]
    public void Refuses_missing_or_invalid_manifest(string fault)
    {
        var files = Pkg.Files("new");
        // Dropping the main executable leaves the manifest valid in itself but the package
        // incomplete.
        if (fault == "incomplete") files.Remove("如影随形背单词.exe");
        var manifest = Pkg.Manifest(files);
        var listed = manifest.Files;
        byte[]? json = fault switch
        {
            "missing" => null,
            "null" => "null"u8.ToArray(),
            "other-version" => Pkg.Json(manifest with { Version = "6.20261215.1" }),
            "bad-version" => Pkg.Json(manifest with { Version = "6.20260230.1" }),
            "layout" => Pkg.Json(manifest with { Layout = 2 }),
            "no-layout" => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Pkg.Json(manifest)).Replace(",\"layout\":1", "")),
            "bad-hash" => Pkg.Json(manifest with { Files = [listed[0] with { Sha256 = "not-a-hash" }, .. listed[1..]] }),
            "negative-bytes" => Pkg.Json(manifest with { Files = [listed[0] with { Bytes = -1 }, .. listed[1..]] }),
            "lists-itself" => Pkg.Json(manifest with { Files = [.. listed, new(PackageSafety.ManifestName, 2, Pkg.Hash([]))] }),
            "listed-twice" => Pkg.Json(manifest with { Files = [.. listed, listed[0]] }),
            "forbidden-path" => Pkg.Json(manifest with { Files = [.. listed, new("app/session.dat", 0, Pkg.Hash([]))] }),
            _ => Pkg.Json(manifest),
        };

        Assert.Throws<InvalidDataException>(() => Extract(Pkg.Entries(files, json)));
        // Only a missing manifest must be caught before the stage exists. The other faults are
        // only required to throw.
        if (fault == "missing") Assert.False(Directory.Exists(Stage));
    }

    [Theory]
    [InlineData("unlisted")]          // a file the manifest does not name
    [InlineData("declared-smaller")]  // manifest size below the real size
    [InlineData("other-content")]     // same size, other hash
    [InlineData("bomb")]              // expands far beyond 200 times its compressed size
    public void Refuses_files_that_differ_from_what_is_declared(string fault)
    {
        var files = Pkg.Files("new");
        // 3 MiB of zeros compresses far below 1/200 of its size. The ratio alone must stop it
        // before anything is written.
        if (fault == "bomb") files["app/zeros.bin"] = new byte[3 * 1024 * 1024];
        var manifest = Pkg.Manifest(files);
        var listed = manifest.Files;
        // One byte less than the real size must be refused rather than truncated.
        if (fault == "declared-smaller") manifest = manifest with { Files = [listed[0] with { Bytes = listed[0].Bytes - 1 }, .. listed[1..]] };
        if (fault == "other-content") files[listed[0].Path] = [.. files[listed[0].Path].Reverse()];
        var entries = Pkg.Entries(files, Pkg.Json(manifest));
        if (fault == "unlisted") entries.Add(("app/extra.dll", [1], Pkg.FileMode));

        Assert.Throws<InvalidDataException>(() => Extract(entries));
        if (fault == "bomb") Assert.False(Directory.Exists(Stage));
    }

    [Theory]
    [InlineData(11)]
    [InlineData(9)]
    public void Copy_refuses_stream_longer_or_shorter_than_the_declared_length(int actual)
    {
        using var output = new MemoryStream();
        // Both a longer and a shorter stream against 10 declared bytes are refused. The output
        // never exceeds 10, so the copy stops rather than writing the extra byte.
        Assert.Throws<InvalidDataException>(() => PackageSafety.CopyBounded(new MemoryStream(new byte[actual]), output, 10));
        Assert.True(output.Length <= 10);
    }
}
