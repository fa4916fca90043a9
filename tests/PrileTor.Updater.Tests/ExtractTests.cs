namespace WELVORO.Windows.Updater.Tests;

using System.Text;

public class ExtractTests : TempFolder
{
    string Stage => At("stage");

    ProgramManifest Extract(IEnumerable<(string Name, byte[] Data, int Attributes)> entries) =>
        PackageSafety.Extract(Pkg.Zip(At("package.zip"), entries), Stage, Pkg.Version);

    [Fact]
    public void Unpacks_valid_package_and_returns_its_manifest()
    {
        var files = Pkg.Files("new");
        var manifest = Pkg.Manifest(files);
        var entries = Pkg.Entries(files, Pkg.Json(manifest));
        entries.Insert(0, ("app/", [], Pkg.DirectoryMode | 0x10));
        entries[1] = entries[1] with { Attributes = 0 }; // archives made on Windows carry no Unix mode

        var result = Extract(entries);

        Assert.True(Program.SameManifest(manifest, result));
        foreach (var (path, data) in files) Assert.Equal(data, File.ReadAllBytes(Path.Combine(Stage, path)));
    }

    [Fact]
    public void Refuses_staging_folder_that_already_exists()
    {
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
    [InlineData("app/./here.txt", 0)]
    [InlineData("app/trailing./x.txt", 0)]
    [InlineData("app/what?.txt", 0)]
    [InlineData("app/CON", 0)]
    [InlineData("app/nul.txt", 0)]
    [InlineData("State/instance.lock", 0)]
    [InlineData("app/.git/config", 0)]
    [InlineData("app/.env", 0)]
    [InlineData("app/debug.log", 0)]
    [InlineData("app/user-credentials.json", 0)]
    [InlineData("app/appsettings.Development.json", 0)]
    [InlineData("app/link.dll", 0xA1FF << 16)]          // symbolic link mode
    [InlineData("app/fifo", 0x11A4 << 16)]              // FIFO mode
    [InlineData("app/junction.dll", 0x400)]             // Windows reparse-point attribute
    [InlineData("app/folder/", Pkg.FileMode)]           // directory entry claiming to be a file
    [InlineData("app/plain.dll/", Pkg.DirectoryMode)]   // wait: valid directory, but see below
    [InlineData("app/PrileTor.exe", Pkg.FileMode)]      // duplicate entry
    [InlineData("APP/PrileTor.exe", Pkg.FileMode)]      // duplicate differing only in case
    [InlineData("app/PrileTor.exe/inner.txt", Pkg.FileMode)] // a file used as a folder
    public void Refuses_unsafe_entry_before_writing_anything(string name, int attributes)
    {
        var files = Pkg.Files("new");
        var entries = Pkg.Entries(files, Pkg.Json(Pkg.Manifest(files)));
        entries.Add((name, [1, 2, 3], attributes));

        Assert.Throws<InvalidDataException>(() => Extract(entries));
        Assert.False(Directory.Exists(Stage));
    }
}
