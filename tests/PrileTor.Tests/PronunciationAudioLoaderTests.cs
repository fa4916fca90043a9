using System.Net;
using System.Net.Http.Headers;
using WELVORO.Windows.Models;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Tests;

public sealed class PronunciationAudioLoaderTests
{
    /// <summary>
    /// The cases follow the policy's own limit, so they keep testing the boundary if the limit
    /// changes.
    /// </summary>
    private const int Limit = PronunciationAudioPolicy.MaximumBytes;

    [Fact]
    public async Task Load_ReturnsTheServedAudioAndItsMediaType()
    {
        var audio = new byte[] { 0x49, 0x44, 0x33, 0x04 };
        var handler = new AudioHost(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = Audio(new ByteArrayContent(audio), "audio/mpeg") });
        using var loader = new PronunciationAudioLoader(handler);

        var payload = await loader.Load(new Uri("https://cdn.example.com/audio/apple.mp3"), CancellationToken.None);

        Assert.Equal(audio, payload.Data);
        Assert.Equal("audio/mpeg", payload.MediaType);
        // Exactly one request was made, so the loader neither retries nor asks for a second
        // address.
        Assert.Equal(new Uri("https://cdn.example.com/audio/apple.mp3"), Assert.Single(handler.Requested));
    }

    // A non-HTTPS address is refused before any request; a redirect is not followed; a non-audio
    // type is refused. Each failure is of a kind the speech service treats as recoverable.
    [Theory]
    [InlineData("http://cdn.example.com/apple.mp3", HttpStatusCode.OK, "audio/mpeg", 0)]
    [InlineData("https://cdn.example.com/apple.mp3", HttpStatusCode.Found, "audio/mpeg", 1)]
    [InlineData("https://cdn.example.com/apple.mp3", HttpStatusCode.OK, "text/html", 1)]
    public async Task Load_RefusesWhatThePolicyDoesNotAllow(string address, HttpStatusCode status, string mediaType, int requests)
    {
        var handler = new AudioHost(_ =>
        {
            var response = new HttpResponseMessage(status) { Content = Audio(new ByteArrayContent([1, 2, 3]), mediaType) };
            // A real Location is set so that a loader following the redirect would make a second
            // request, which the count of one rules out.
            if (status == HttpStatusCode.Found) response.Headers.Location = new Uri("https://elsewhere.example.com/apple.mp3");
            return response;
        });
        using var loader = new PronunciationAudioLoader(handler);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => loader.Load(new Uri(address), CancellationToken.None));

        // Any other exception type would not fit the kinds these refusals are expected to raise.
        Assert.True(error is HttpRequestException or ArgumentException, error.ToString());
        // Zero requests for the plain HTTP address shows the scheme is checked before anything is
        // sent.
        Assert.Equal(requests, handler.Requested.Count);
    }

    // The limit holds whether or not the response declares its length, and a body without one is
    // read no further than one byte past the limit, however long it is.
    [Theory]
    [InlineData((long)Limit, true, true)]
    [InlineData((long)Limit, false, true)]
    [InlineData(Limit + 1L, true, false)]
    [InlineData(Limit + 1L, false, false)]
    [InlineData(long.MaxValue, false, false)]
    public async Task Load_KeepsTheBodyWithinTheLimit(long length, bool declared, bool accepted)
    {
        // The same stream serves every case, so Served shows how much the loader pulled, whatever
        // the outcome.
        var body = new EndlessStream(length);
        var handler = new AudioHost(_ =>
        {
            var content = Audio(new StreamContent(body), "audio/ogg");
            if (declared) content.Headers.ContentLength = length;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
        });
        using var loader = new PronunciationAudioLoader(handler);

        if (accepted)
            Assert.Equal(length, (await loader.Load(new Uri("https://cdn.example.com/long.ogg"), CancellationToken.None)).Data.Length);
        else
            await Assert.ThrowsAsync<HttpRequestException>(() => loader.Load(new Uri("https://cdn.example.com/long.ogg"), CancellationToken.None));
        // At most one byte past the limit may be read. That is enough to tell an over-long body
        // from one exactly at the limit. The long.MaxValue case shows the read stops there rather
        // than draining the body.
        Assert.True(body.Served <= Limit + 1, $"served {body.Served} bytes");
    }

    private static HttpContent Audio(HttpContent content, string mediaType)
    {
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return content;
    }

    /// <summary>Serves each request as a real handler does, recording what was asked for.</summary>
    private sealed class AudioHost(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<Uri> Requested { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested.Add(request.RequestUri!);
            var response = respond(request);
            // A real handler links the response to its request. Code that reads the answered
            // address from the response sees the same request here.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    /// <summary>A non-seekable body of the given length that counts the bytes handed out.</summary>
    private sealed class EndlessStream(long length) : Stream
    {
        public long Served { get; private set; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the length is reached this gives 0, which ends the stream. The cast cannot
            // overflow because the result is never above count.
            var read = (int)Math.Min(count, length - Served);
            buffer.AsSpan(offset, read).Fill(0x55);
            Served += read;
            return read;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length throws, so the size can only come from the Content-Length header, or from
        /// counting.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
