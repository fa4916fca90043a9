using System.IO;
using System.Buffers.Binary;
using WELVORO.Windows.Configuration;
namespace WELVORO.Windows.Native;
/// <summary>
/// Zero arguments means a plain open and one argument must be a recognised link; anything else
/// throws. IsValid repeats the check for requests that arrive over the pipe, where Parse never ran.
/// </summary>
internal sealed record ActivationRequest(string Action, string? Link)
{ public static ActivationRequest Parse(string[] args) => args.Length == 0 ? new("open", null) : args.Length == 1 && IsValidLink(args[0]) ? new("link", args[0]) : throw new ArgumentException("桌面启动链接无效。"); public bool IsValid => Action == "open" && Link is null || Action == "link" && Link is not null && IsValidLink(Link); private static bool IsValidLink(string value) => value.Length <= 16384 && (Web.DesktopLinks.IsStart(value) || Web.DesktopLinks.AuthCode(value) is not null || Web.DesktopLinks.SyncPositionRequestId(value) is not null); }
internal sealed class SingleInstanceChannel : IDisposable
{
    /// <summary>
    /// The name hashes the upper-cased install root, with any trailing separator trimmed, together
    /// with the user's SID. Each user and install gets its own channel, and a path differing only
    /// in case or a trailing separator maps to the same one.
    /// </summary>
    private static readonly string Name = CreateName(); private static string CreateName() { using var user = System.Security.Principal.WindowsIdentity.GetCurrent(); return "RFWin-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{AppPaths.InstallRoot.TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()}|{user.User!.Value}"))).Substring(0, 32); } private readonly Action<ActivationRequest> _receive; private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Listening starts here and runs until Dispose.
    /// </summary>
    public SingleInstanceChannel(Action<ActivationRequest> receive) { _receive = receive; Listen(); }
    /// <summary>
    /// Only one pipe instance exists at a time. After a client connects it has 3 seconds to send a
    /// little-endian length of 1 to 65536 bytes and then the body. A bad frame is dropped without a
    /// reply, so the sender's read fails and it reports false. The byte 1 is written only after
    /// _receive has run. Listed errors pause 100 ms before the pipe is recreated.
    /// </summary>
    private async Task Listen() { while (!_stop.IsCancellationRequested) { try { using var server = new System.IO.Pipes.NamedPipeServerStream(Name, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly); await server.WaitForConnectionAsync(_stop.Token); using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token); deadline.CancelAfter(TimeSpan.FromSeconds(3)); var size = new byte[sizeof(int)]; await server.ReadExactlyAsync(size, deadline.Token); var length = BinaryPrimitives.ReadInt32LittleEndian(size); if (length is <= 0 or > 64 * 1024) continue; var body = new byte[length]; await server.ReadExactlyAsync(body, deadline.Token); var request = System.Text.Json.JsonSerializer.Deserialize<ActivationRequest>(body); if (request?.IsValid != true) continue; _receive(request); await server.WriteAsync(new byte[] { 1 }, deadline.Token); } catch (Exception exception) when (exception is IOException or OperationCanceledException or System.Text.Json.JsonException or UnauthorizedAccessException) { if (!_stop.IsCancellationRequested) await Task.Delay(100); } } }
    /// <summary>
    /// Uses the same framing as Listen. One 4-second budget covers connect, write and reply, and
    /// the result is true only when the listener answers 1.
    /// </summary>
    public static async Task<bool> Forward(ActivationRequest request) { if (!request.IsValid) return false; using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(4)); try { using var client = new System.IO.Pipes.NamedPipeClientStream(".", Name, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly); await client.ConnectAsync(deadline.Token); var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request); var size = new byte[sizeof(int)]; BinaryPrimitives.WriteInt32LittleEndian(size, body.Length); await client.WriteAsync(size, deadline.Token); await client.WriteAsync(body, deadline.Token); await client.FlushAsync(deadline.Token); var reply = new byte[1]; await client.ReadExactlyAsync(reply, deadline.Token); return reply[0] == 1; } catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException) { return false; } }
    public void Dispose() => _stop.Cancel();
}
