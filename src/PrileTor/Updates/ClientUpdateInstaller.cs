using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Windows.Configuration;

namespace WELVORO.Windows.Updates;

/// <summary>
/// The client's side of the update helper's protocol (src/PrileTor.Updater/Updater/Program.cs).
/// The helper runs from a fresh State/Temp/Updates/&lt;id&gt;/helper folder, reads request.json beside
/// it, connects to this process's pipe and reports PROGRESS n, then READY or FAILED. On READY the
/// client prepares its exit, answers EXIT and exits; the helper then waits for it to be gone and
/// for State/instance.lock to be free before replacing the program.
/// </summary>
internal sealed class ClientUpdateInstaller(Func<CancellationToken, Task> prepareExit, Action cancelExit, Action exit)
{
    private const string HelperName = "PrileTor.Updater.exe";

    public async Task Install(UpdateOffer offer, Action<UpdateDownloadProgress> progress, CancellationToken cancellation)
    {
        offer.Validate();
        string updates = Path.Combine(AppPaths.TempDirectory, "Updates");
        // The helper accepts only a request.json in a GUID ("N") folder here, and only when it runs
        // from that folder's helper subfolder.
        string folder = Path.Combine(updates, Guid.NewGuid().ToString("N"));
        // Checked before creation, so the folder is never made through a link.
        InstallationLayout.AssertUnlinked(folder);
        Directory.CreateDirectory(folder);
        UpdateInstallRequest request;
        using (Process current = Process.GetCurrentProcess())
            request = new(offer.Version, offer.Url.AbsoluteUri, offer.Bytes, offer.Sha256, AppPaths.InstallRoot, Environment.ProcessId, current.StartTime.ToUniversalTime().Ticks, "RFWin.Update." + RandomNumberGenerator.GetHexString(32, true));
        request.Validate();
        string requestPath = Path.Combine(folder, "request.json");
        using (FileStream file = new(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            JsonSerializer.Serialize(file, request, UpdateInstallRequest.JsonOptions);
        string helper = Path.Combine(folder, "helper");
        CopyHelper(Path.Combine(AppContext.BaseDirectory, "Updater"), helper);

        // Created before the helper starts; the helper gives it 10 seconds to accept, and checks
        // that this process is the pipe's server.
        await using NamedPipeServerStream pipe = new(request.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        using Process started = Process.Start(new ProcessStartInfo(Path.Combine(helper, HelperName)) { ArgumentList = { requestPath }, WorkingDirectory = folder, UseShellExecute = false })
            ?? throw new IOException("更新助手未能启动。");
        Task connected = pipe.WaitForConnectionAsync(cancellation);
        // A helper that fails before connecting exits, which ends the wait instead of leaving the
        // update hanging.
        if (await Task.WhenAny(connected, started.WaitForExitAsync(cancellation)) != connected) throw new IOException("更新助手未能连接。");
        await connected;

        using StreamReader reader = new(pipe, Encoding.UTF8, false, 1024, true);
        await using StreamWriter writer = new(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        bool preparing = false;
        try
        {
            while (true)
            {
                // A closed pipe reads as null: the helper has ended without READY.
                string line = await reader.ReadLineAsync(cancellation) ?? throw new IOException("更新助手已断开。");
                if (line.StartsWith("PROGRESS ", StringComparison.Ordinal))
                {
                    progress(new(long.Parse(line["PROGRESS ".Length..], NumberStyles.None, CultureInfo.InvariantCulture)));
                    continue;
                }
                if (line != "READY") throw new IOException(line == "FAILED" ? "更新助手报告失败。" : "更新助手消息无效。");
                // Set before the call: a preparation that fails halfway still has to be undone.
                preparing = true;
                await prepareExit(cancellation);
                await writer.WriteLineAsync("EXIT");
                // The pipe closes when this returns; draining first makes sure the helper has read
                // EXIT.
                pipe.WaitForPipeDrain();
                exit();
                return;
            }
        }
        catch
        {
            if (preparing) cancelExit();
            throw;
        }
    }

    private static void CopyHelper(string source, string target)
    {
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }
}
