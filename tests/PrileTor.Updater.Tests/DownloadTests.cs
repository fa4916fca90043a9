namespace WELVORO.Windows.Updater.Tests;

using System.Net;
using WELVORO.Windows.Updates;

public class DownloadTests : TempFolder
{
    /// <summary>
    /// This is the registered address form: the version appears in both the folder and the file
    /// name, then a 32-hex sign and a nonzero t.
    /// </summary>
    const string Url = "https://download.vendor.example/desktop/releases/windows/x64/" + Pkg.Version + "/PrileTor-" + Pkg.Version + ".zip?sign=0123456789abcdef0123456789ABCDEF&t=1765700000";

    sealed class Handler(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(respond());
        }
    }

    /// <summary>Hands out data in small reads and cannot report its length, like a chunked body.</summary>
    sealed class UnsizedStream(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
        /// <summary>
        /// Reads are capped at 4096 bytes, so progress is reported across many small reads of a
        /// body with no known length.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 4096));
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(buffer.Length, 4096)], cancellationToken);
    }

    static UpdateInstallRequest Request(byte[] body, string url = Url) =>
        new(Pkg.Version, url, body.Length, Pkg.Hash(body), "/opt/priletor", 4321, 638_000_000_000_000_000, "RFWin.Update." + new string('0', 32));

    readonly List<long> progress = [];
    Task Report(long bytes) { progress.Add(bytes); return Task.CompletedTask; }

    /// <summary>
    /// A fixed seed makes the bodies, and any failure, reproducible.
    /// </summary>
    static byte[] Body(int length) { var data = new byte[length]; new Random(7).NextBytes(data); return data; }

    [Fact]
    public async Task Accepts_matching_package_and_reports_progress_from_zero_to_total()
    {
        // Just over 2 MiB crosses two MiB marks, giving at least four reports: 0, 1 MiB, 2 MiB and
        // the total.
        var body = Body(2 * 1024 * 1024 + 12345);
        var handler = new Handler(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new UnsizedStream(body)) });

        await Program.DownloadAsync(new HttpClient(handler), Request(body), At("package.zip"), Report, default);

        Assert.Equal(body, File.ReadAllBytes(At("package.zip")));
        Assert.Equal(new Uri(Url), Assert.Single(handler.Requests));
        Assert.Equal(0, progress[0]);
        Assert.Equal(body.Length, progress[^1]);
        Assert.True(progress.Count >= 4, "expected at least one report per MiB between 0 and the total");
        // Progress never goes backwards.
        Assert.Equal(progress.Order(), progress);
    }

    [Theory]
    [InlineData("short")]          // unsized body one byte shorter than declared
    [InlineData("length")]         // Content-Length differs from the declared size
    [InlineData("hash")]           // right size, other bytes
    [InlineData("redirect")]
    [InlineData("partial")]        // 206 is not a plain 200
    [InlineData("encoding")]
    [InlineData("longer")]         // unsized body longer than declared
    [InlineData("longer-lying")]   // Content-Length claims the declared size, body is longer
    public async Task Refuses_response_that_is_not_exactly_the_declared_package(string fault)
    {
        var body = Body(300_000);
        var request = Request(body);
        var sent = fault switch
        {
            "short" => body[..^1],
            "length" or "longer" or "longer-lying" => [.. body, 1],
            "hash" => Body(body.Length).Reverse().ToArray(),
            _ => body,
        };
        HttpContent content = fault is "short" or "longer" or "longer-lying" ? new StreamContent(new UnsizedStream(sent)) : new ByteArrayContent(sent);
        if (fault == "longer-lying") content.Headers.ContentLength = body.Length;
        if (fault == "encoding") content.Headers.ContentEncoding.Add("gzip");
        var response = new HttpResponseMessage(fault switch { "redirect" => HttpStatusCode.Found, "partial" => HttpStatusCode.PartialContent, _ => HttpStatusCode.OK }) { Content = content };
        // The redirect points at the valid address itself, so the refusal comes from the redirect
        // and not from where it leads.
        if (fault == "redirect") response.Headers.Location = new Uri(Url);

        await Assert.ThrowsAsync<InvalidDataException>(() => Program.DownloadAsync(new HttpClient(new Handler(() => response)), request, At("package.zip"), Report, default));
        // A refused response never reports the full size as downloaded.
        Assert.DoesNotContain((long)body.Length, progress);
    }

    [Fact]
    public async Task Refuses_unregistered_address_before_sending()
    {
        var handler = new Handler(() => new HttpResponseMessage(HttpStatusCode.OK));
        // The registered host is kept as a prefix, so a check that only matches the start of the
        // host would pass this address.
        var request = Request([1], Url.Replace("download.vendor.example", "download.vendor.example.evil.test"));

        await Assert.ThrowsAsync<InvalidDataException>(() => Program.DownloadAsync(new HttpClient(handler), request, At("package.zip"), _ => Task.CompletedTask, default));
        Assert.Empty(handler.Requests);
    }
}
