/*
 * Runs as a separate update helper. It reads a request file and confirms that it runs from that
 * request's own temporary folder and that the named parent process is the installed program. It
 * then talks to that parent over a named pipe. It downloads the package with size and SHA-256
 * checks while sending PROGRESS lines, unpacks and validates it, sends READY and waits for EXIT.
 * After the parent exits, it takes the instance lock, confirms the installed manifest is
 * unchanged, replaces the files and starts the new version; any failure sends FAILED and shows an
 * error dialog.
 */
namespace WELVORO.Windows.Updater;

using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Updates;

/// <summary>
/// Records compare by value, so SameManifest can match file lists entry by entry.
/// </summary>
sealed record ProgramFile(string Path, long Bytes, string Sha256);
/// <summary>
/// Layout is 0 when a manifest omits it; record equality would compare the Files arrays by
/// reference, so SameManifest compares them separately.
/// </summary>
sealed record ProgramManifest(string Version, ProgramFile[] Files, int Layout = 0);
/// <summary>A manifest's Layout values; PackageSafety accepts only the launcher layout.</summary>
static class PackageLayout
{
    internal const int Launcher = 1;
}
internal static class Program
{
    /// <summary>
    /// Used right after connecting to confirm the pipe server is the parent process named in the
    /// request.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    /// <summary>
    /// Redirects, cookies and credentials are off, and the client timeout is infinite because Run's
    /// 20-minute control deadline bounds the download; 0x10 gives the dialog the error icon.
    /// </summary>
    private static Task<int> Main(string[] args) => Run(args, static () => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, Credentials = null }) { Timeout = Timeout.InfiniteTimeSpan }, static _ => MessageBoxW(0, "更新未完成。请前往官网 https://site.example/app/download 下载并重新安装如影随形背单词。请保留原目录的 State 文件夹。", "如影随形背单词更新", 0x10));
    /// <summary>
    /// Returns 0 once the new version starts, 2 when the reply to READY is anything but EXIT, and 1
    /// on any exception.
    /// </summary>
    internal static async Task<int> Run(string[] args, Func<HttpClient> createClient, Action<Exception> reportFailure)
    {
        NamedPipeClientStream? pipe = null; StreamWriter? writer = null;
        try
        {
            try
            {
                if (!OperatingSystem.IsWindows() || args.Length != 1) throw new InvalidDataException("更新参数无效。");
                var path = Path.GetFullPath(args[0]); PackageSafety.AssertUnlinked(path);
                var size = new FileInfo(path).Length;
                // The request file must be between 1 byte and 16 KiB before it is parsed.
                if (size is <= 0 or > 16 * 1024) throw new InvalidDataException("更新请求大小无效。");
                var request = System.Text.Json.JsonSerializer.Deserialize<UpdateInstallRequest>(File.ReadAllText(path), UpdateInstallRequest.JsonOptions) ?? throw new InvalidDataException("更新请求无效。");
                request.Validate();
                var temp = ValidateRunLocation(request, path, Environment.ProcessPath);
                // Points TEMP and TMP at the per-run folder so temporary files made during the
                // update stay inside it.
                Environment.SetEnvironmentVariable("TEMP", temp);
                Environment.SetEnvironmentVariable("TMP", temp);
                var lockPath = Path.Combine(temp, "install.lock");
                // The lock is opened next with no sharing and held until Run returns, so a second
                // helper using the same folder fails there.
                PackageSafety.AssertUnlinked(lockPath);
                using FileStream installLock = new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                using var parentProcess = OpenParent(request);
                pipe = new NamedPipeClientStream(".", request.PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                using var controlDeadline = new CancellationTokenSource(TimeSpan.FromMinutes(20));
                // Connecting may take up to 10 seconds; the 20-minute token also covers the
                // download, unpacking and waiting that follow.
                await pipe.ConnectAsync(10_000, controlDeadline.Token);
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverId) || serverId != request.ParentProcessId)
                    throw new InvalidDataException("更新控制进程不匹配。");
                // UTF-8 without a byte order mark, flushed after every line so the parent sees
                // each message at once.
                writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                using StreamReader reader = new(pipe, Encoding.UTF8, false, 1024, true);

                // Read before anything changes; used for the destination check and compared again
                // under the instance lock.
                var oldManifest = PackageSafety.ReadManifest(request.InstallDirectory);
                var package = Path.Combine(temp, "package.zip");
                using (var client = createClient())
                    await DownloadAsync(client, request, package, async bytes =>
                    {
                        // Checked on every progress report, so the download stops soon after the
                        // parent disappears.
                        if (parentProcess.HasExited) throw new IOException("更新发起程序已退出。");
                        await writer.WriteLineAsync("PROGRESS " + bytes.ToString(CultureInfo.InvariantCulture));
                    }, controlDeadline.Token);
                if (parentProcess.HasExited) throw new IOException("更新发起程序已退出。");
                var stage = Path.Combine(temp, "stage");
                // Extract gets the expected version and returns the new manifest, which is checked
                // against the old one before the parent is told READY.
                var newManifest = PackageSafety.Extract(package, stage, request.Version);
                PackageSafety.ValidateBinaries(stage, request.Version);
                PackageSafety.ValidateDestinations(request.InstallDirectory, oldManifest, newManifest);
                if (parentProcess.HasExited) throw new IOException("更新发起程序已退出。");
                await writer.WriteLineAsync("READY");
                using var commandDeadline = CancellationTokenSource.CreateLinkedTokenSource(controlDeadline.Token);
                commandDeadline.CancelAfter(TimeSpan.FromSeconds(60));
                // The parent has 60 seconds to reply; a timeout throws and ends as FAILED, while
                // end of stream reads as an empty string and returns 2.
                if (await ReadCommandAsync(reader, commandDeadline.Token) != "EXIT") return 2;
                using var exitDeadline = CancellationTokenSource.CreateLinkedTokenSource(controlDeadline.Token);
                exitDeadline.CancelAfter(TimeSpan.FromSeconds(60));
                // The parent gets another 60 seconds to exit before any installed file is touched.
                await parentProcess.WaitForExitAsync(exitDeadline.Token);
                var statePath = Path.Combine(request.InstallDirectory, "State", "instance.lock");
                PackageSafety.AssertUnlinked(statePath);
                // FileMode.Open needs the lock file to exist and no sharing makes the open fail if
                // anything else holds it; the manifest recheck and the replacement both run while
                // it is held.
                using (var stateLock = new FileStream(statePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    var currentManifest = PackageSafety.ReadManifest(request.InstallDirectory);
                    if (!SameManifest(oldManifest, currentManifest)) throw new IOException("安装程序已被其他操作改变。");
                    PackageSafety.ReplaceFiles(request.InstallDirectory, stage, oldManifest, newManifest);
                }
                // The entry point comes from the new manifest, and launcher-layout packages get
                // --launcher-restart; only the start is checked and the handle is released at
                // once.
                using var nextProcess = Process.Start(new ProcessStartInfo(PackageSafety.Under(request.InstallDirectory, PackageSafety.EntryPoint(newManifest)), newManifest.Layout == PackageLayout.Launcher ? "--launcher-restart" : "") { WorkingDirectory = request.InstallDirectory, UseShellExecute = false }) ?? throw new IOException("新版程序未能启动。");
                return 0;
            }
            catch (Exception caught)
            {
                // The parent may already be gone, so a failed write is ignored.
                if (writer is not null) try { await writer.WriteLineAsync("FAILED"); } catch { }
                if (OperatingSystem.IsWindows()) reportFailure(caught);
                return 1;
            }
        }
        finally
        {
            if (writer is not null) try { await writer.DisposeAsync(); } catch { }
            if (pipe is not null) try { await pipe.DisposeAsync(); } catch { }
        }
    }
    /// <summary>
    /// Example: for install directory D:\W the request must be D:\W\State\Temp\Updates\&lt;32 hex
    /// digits&gt;\request.json and the helper helper\PrileTor.Updater.exe inside that same folder,
    /// whose name must parse as an "N"-form GUID; returns that folder.
    /// </summary>
    internal static string ValidateRunLocation(UpdateInstallRequest request, string requestPath, string executable)
    {
        var tempDirectory = Path.GetDirectoryName(Path.GetFullPath(requestPath));
        if (tempDirectory is null || !Guid.TryParseExact(Path.GetFileName(tempDirectory), "N", out _) ||
            !string.Equals(Path.GetFileName(requestPath), "request.json", StringComparison.Ordinal) ||
            !string.Equals(tempDirectory, Path.Combine(Path.GetFullPath(request.InstallDirectory), "State", "Temp", "Updates", Path.GetFileName(tempDirectory)), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFullPath(executable), Path.Combine(tempDirectory, "helper", "PrileTor.Updater.exe"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("助手必须从本次独立临时目录运行。");
        PackageSafety.AssertUnlinked(tempDirectory);
        PackageSafety.AssertUnlinked(executable);
        return tempDirectory;
    }
    /// <summary>
    /// Reading SafeHandle opens a handle first, so the checks and the returned object refer to one
    /// process; the start time in UTC ticks and the main module path must match the request and the
    /// installed program path, otherwise the process is disposed and the error rethrown.
    /// </summary>
    private static Process OpenParent(UpdateInstallRequest request)
    {
        var manifest = PackageSafety.ReadManifest(request.InstallDirectory);
        var executable = PackageSafety.Under(request.InstallDirectory, PackageSafety.ProgramPrefix(manifest) + "PrileTor.exe");
        var process = Process.GetProcessById(request.ParentProcessId);
        try
        {
            _ = process.SafeHandle;
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != request.ParentStartTimeUtcTicks ||
                !string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("旧程序身份不匹配。");
            return process;
        }
        catch { process.Dispose(); throw; }
    }
    internal static bool SameManifest(ProgramManifest first, ProgramManifest second) => first.Version == second.Version && first.Layout == second.Layout && first.Files.SequenceEqual(second.Files);
    /// <summary>
    /// Accepts at most 16 characters before the newline, counting a carriage return that is then
    /// trimmed; a 17th throws and end of stream returns an empty string. Example: "EXIT\r\n" gives
    /// "EXIT".
    /// </summary>
    internal static async Task<string> ReadCommandAsync(StreamReader reader, CancellationToken cancellation)
    {
        var result = new StringBuilder(); var character = new char[1];
        while (result.Length <= 16)
        {
            if (await reader.ReadAsync(character.AsMemory(), cancellation) == 0) return "";
            if (character[0] == '\n') return result.ToString().TrimEnd('\r');
            result.Append(character[0]);
        }
        throw new InvalidDataException("更新控制消息无效。");
    }
    internal static async Task DownloadAsync(HttpClient client, UpdateInstallRequest request, string destination, Func<long, Task> progress, CancellationToken cancellation)
    {
        var uri = UpdateInstallRequest.ValidateDownloadUri(request.Url, request.Version); PackageSafety.AssertUnlinked(destination);
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Any status but 200, a Content-Length other than the declared size, or any content
        // encoding is rejected.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentLength is { } responseLength && responseLength != request.Bytes || response.Content.Headers.ContentEncoding.Count != 0) throw new InvalidDataException("更新包响应不符合要求。");
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        // CreateNew makes the download fail if package.zip already exists.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920]; long total = 0, notified = 0; await progress(0);
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
        {
            // Checked addition and stopping once the total passes the declared size bound how much
            // is written.
            total = checked(total + read);
            if (total > request.Bytes) throw new InvalidDataException("更新包超过声明大小。");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
            // Reports go out at 0, after each further 1 MiB and at the end; with full 80 KiB reads
            // the first two in-loop reports come at 1,064,960 and 2,129,920 bytes.
            if (total - notified >= 1048576) { await progress(total); notified = total; }
        }
        // The hex digest is compared ignoring case, as IsHash allows either case.
        if (total != request.Bytes || !Convert.ToHexString(hash.GetHashAndReset()).Equals(request.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包大小或摘要不匹配。");
        // Flushed and reported only after size and digest pass.
        await output.FlushAsync(cancellation); await progress(total);
    }
}
