namespace WELVORO.Windows.Updater.Tests;

using System.Text;
using WELVORO.Windows.Updates;

public class RequestTests : TempFolder
{
    const string Base = "https://download.vendor.example/desktop/releases/windows/x64/";
    const string Sign = "sign=0123456789abcdef0123456789ABCDEF";
    const string Url = Base + Pkg.Version + "/PrileTor-" + Pkg.Version + ".zip?" + Sign + "&t=1765700000";

    /// <summary>
    /// The hash is 64 lowercase hex characters. The pipe name is the fixed prefix plus 32 lowercase
    /// hex characters.
    /// </summary>
    static UpdateInstallRequest Valid => new(Pkg.Version, Url, 1234, new string('a', 64), "/opt/priletor", 4321, 638_000_000_000_000_000, "RFWin.Update." + new string('f', 32));

    [Fact]
    public void Accepts_valid_request() => Valid.Validate();

    [Theory]
    [InlineData("version")]
    [InlineData("date")]
    [InlineData("zero-bytes")]
    [InlineData("too-many-bytes")]
    [InlineData("hash")]
    [InlineData("pid")]
    [InlineData("start-time")]
    [InlineData("pipe")]
    [InlineData("pipe-upper")]
    [InlineData("relative-install")]
    [InlineData("root-install")]
    [InlineData("url-other-version")]
    public void Validate_refuses_bad_field(string fault)
    {
        var request = fault switch
        {
            "version" => Valid with { Version = "7.20261214.1" },
            "date" => Valid with { Version = "6.20261314.1", Url = Url.Replace("20261214", "20261314") },
            "zero-bytes" => Valid with { Bytes = 0 },
            "too-many-bytes" => Valid with { Bytes = UpdateInstallRequest.MaximumPackageBytes + 1 },
            "hash" => Valid with { Sha256 = new string('g', 64) },
            "pid" => Valid with { ParentProcessId = 0 },
            "start-time" => Valid with { ParentStartTimeUtcTicks = 0 },
            "pipe" => Valid with { PipeName = "Other.Update." + new string('f', 32) },
            "pipe-upper" => Valid with { PipeName = "RFWin.Update." + new string('F', 32) },
            "relative-install" => Valid with { InstallDirectory = "opt/priletor" },
            "root-install" => Valid with { InstallDirectory = "/" },
            _ => Valid with { Version = "6.20261215.1" },
        };
        Assert.Throws<InvalidDataException>(request.Validate);
    }

    [Theory]
    [InlineData(Url)]
    [InlineData(Base + Pkg.Version + "/PrileTor.zip?t=9&" + Sign)]
    [InlineData("https://download.vendor.example:443/desktop/releases/windows/x64/" + Pkg.Version + "/a.zip?" + Sign + "&t=1")]
    [InlineData(Base + Pkg.Version + "/%E5%A6%82%E5%BD%B1%E9%9A%8F%E5%BD%A2%E8%83%8C%E5%8D%95%E8%AF%8D-v" + Pkg.Version + "-win.zip?" + Sign + "&t=1")]
    public void Download_address_accepts_registered_forms(string url) =>
        Assert.Equal(new Uri(url), UpdateInstallRequest.ValidateDownloadUri(url, Pkg.Version));

    [Theory]
    [InlineData("http://download.vendor.example/desktop/releases/windows/x64/" + Pkg.Version + "/a.zip?" + Sign + "&t=1")]
    [InlineData("https://download.vendor.example:8443/desktop/releases/windows/x64/" + Pkg.Version + "/a.zip?" + Sign + "&t=1")]
    [InlineData("https://user@download.vendor.example/desktop/releases/windows/x64/" + Pkg.Version + "/a.zip?" + Sign + "&t=1")]
    [InlineData(Base + "6.20261215.1/a.zip?" + Sign + "&t=1")]            // another release than requested
    [InlineData(Base + "6.20260230.1/a.zip?" + Sign + "&t=1")]            // no such date
    [InlineData(Base + Pkg.Version + "/../a.zip?" + Sign + "&t=1")]
    [InlineData(Base + Pkg.Version + "/a..zip?" + Sign + "&t=1")]
    [InlineData(Base + Pkg.Version + "/a.zip?sign=0123&t=1")]
    [InlineData(Base + Pkg.Version + "/a.zip?" + Sign + "&t=0")]
    [InlineData(Base + Pkg.Version + "/a.zip?" + Sign)]
    [InlineData(Base + Pkg.Version + "/a.zip?" + Sign + "&t=1&x=2")]
    [InlineData(Base + Pkg.Version + "/a.zip?" + Sign + "&t=1#frag")]
    [InlineData("")]
    public void Download_address_refuses_anything_else(string url) =>
        Assert.Throws<InvalidDataException>(() => UpdateInstallRequest.ValidateDownloadUri(url, Pkg.Version));

    /// <summary>
    /// {N} stands for a GUID in its 32-hex "N" form, the only accepted folder name.
    /// </summary>
    const string Temp = "State/Temp/Updates/{N}";

    [Fact]
    public void Run_location_accepts_helper_in_its_own_update_folder()
    {
        var folder = At("install/" + Temp.Replace("{N}", Guid.NewGuid().ToString("N")));
        // The accepted update folder itself is returned.
        Assert.Equal(folder, Program.ValidateRunLocation(Valid with { InstallDirectory = At("install") }, folder + "/request.json", folder + "/helper/PrileTor.Updater.exe"));
    }

    [Theory]
    [InlineData("State/Temp/Updates/{D}/request.json", "State/Temp/Updates/{D}/helper/PrileTor.Updater.exe")]
    [InlineData("State/Temp/Updates/current/request.json", "State/Temp/Updates/current/helper/PrileTor.Updater.exe")]
    [InlineData("State/Temp/{N}/request.json", "State/Temp/{N}/helper/PrileTor.Updater.exe")]
    [InlineData("../other/" + Temp + "/request.json", "../other/" + Temp + "/helper/PrileTor.Updater.exe")]
    [InlineData(Temp + "/req.json", Temp + "/helper/PrileTor.Updater.exe")]
    [InlineData(Temp + "/Request.json", Temp + "/helper/PrileTor.Updater.exe")]
    [InlineData(Temp + "/request.json", Temp + "/PrileTor.Updater.exe")]
    [InlineData(Temp + "/request.json", "app/Updater/PrileTor.Updater.exe")]
    public void Run_location_refuses_other_places(string request, string executable)
    {
        string Place(string path) => At("install/" + path.Replace("{N}", "0123456789abcdef0123456789abcdef").Replace("{D}", "01234567-89ab-cdef-0123-456789abcdef"));
        Assert.Throws<InvalidDataException>(() => Program.ValidateRunLocation(Valid with { InstallDirectory = At("install") }, Place(request), Place(executable)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Run_location_refuses_links(bool linkTheHelper)
    {
        var folder = At("install/" + Temp.Replace("{N}", Guid.NewGuid().ToString("N")));
        // A real folder outside the install holds a helper, to be reached only through a link.
        var real = Directory.CreateDirectory(At("elsewhere/helper")).Parent!.FullName;
        File.WriteAllText(At("elsewhere/helper/PrileTor.Updater.exe"), "");
        Directory.CreateDirectory(linkTheHelper ? folder + "/helper" : Path.GetDirectoryName(folder)!);
        // The path text is correct in both cases; only the link makes it lead outside, and that
        // alone must be refused.
        if (linkTheHelper) File.CreateSymbolicLink(folder + "/helper/PrileTor.Updater.exe", real + "/helper/PrileTor.Updater.exe");
        else Directory.CreateSymbolicLink(folder, real);

        Assert.Throws<InvalidDataException>(() => Program.ValidateRunLocation(Valid with { InstallDirectory = At("install") }, folder + "/request.json", folder + "/helper/PrileTor.Updater.exe"));
    }

    static StreamReader Reader(string input) => new(new MemoryStream(Encoding.UTF8.GetBytes(input)));

    [Theory]
    [InlineData("EXIT\n", "EXIT")]
    [InlineData("EXIT\r\nmore", "EXIT")]
    [InlineData("CANCEL\nEXIT\n", "CANCEL")]
    [InlineData("0123456789abcdef\n", "0123456789abcdef")]
    [InlineData("EXIT", "")]                              // cut off before the newline
    [InlineData("", "")]
    public async Task Reads_one_control_line(string input, string expected) =>
        Assert.Equal(expected, await Program.ReadCommandAsync(Reader(input), default));

    [Theory]
    [InlineData("0123456789abcdefg\n")]
    [InlineData("EXITEXITEXITEXITEXITEXIT")]
    public async Task Refuses_control_line_longer_than_sixteen_characters(string input) =>
        await Assert.ThrowsAsync<InvalidDataException>(() => Program.ReadCommandAsync(Reader(input), default));
}
