using System.IO;
using System.Text;
using WELVORO.Windows.Configuration;

namespace WELVORO.Windows.Services;

internal sealed class WindowsProtocolRegistrationStore : IProtocolRegistrationStore
{
    private const string UserKey = "Software\\Classes\\priletor", ChoiceKey = "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\priletor\\UserChoice";
    private readonly string _directory;
    private readonly string _promptFile;

    internal WindowsProtocolRegistrationStore(string executable)
    {
        var fullExecutable = Path.GetFullPath(executable);
        // The result is discarded; the call only checks that a command can be built for this path.
        _ = ProtocolRegistration.CommandFor(fullExecutable);
        RequireUnlinkedPath(fullExecutable);
        // Registration is allowed only for an existing executable directly inside the install
        // root.
        if (!File.Exists(fullExecutable) ||
            !string.Equals(Path.GetDirectoryName(fullExecutable), AppPaths.InstallRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("只能为实际运行目录中的客户端注册网页唤起。");
        _directory = Path.Combine(Path.GetDirectoryName(fullExecutable)!, "State", "Protocol");
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var userIdentity = identity.User?.Value ?? throw new IOException("无法识别当前 Windows 用户。");
        // The flag is per Windows user. The SID is hashed with SHA-256 to 64 hex characters, so
        // the file name never holds the raw SID.
        _promptFile = Path.Combine(_directory, "prompted-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(userIdentity))) + ".flag");
    }

    internal static void RequireUnlinkedPath(string path)
    {
        // Every ancestor up to the drive root is checked. Segments that do not exist yet are
        // skipped rather than treated as links.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("协议数据或程序路径不能通过链接指向其他目录。"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll", ExactSpelling = true)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
    public bool WasPrompted
    {
        get
        {
            RequireUnlinkedPath(_promptFile);
            return File.Exists(_promptFile);
        }
    }
    private void PrepareDirectory()
    {
        RequireUnlinkedPath(_directory);
        Directory.CreateDirectory(_directory);
        // The check is repeated after creation because the directory could have been replaced by a
        // link in between.
        RequireUnlinkedPath(_directory);
    }

    public void MarkPrompted()
    {
        PrepareDirectory();
        RequireUnlinkedPath(_promptFile);
        // CreateNew below still fails if the file appears between this check and the open.
        if (File.Exists(_promptFile)) return;
        using var file = new FileStream(_promptFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.WriteByte(1);
        file.Flush(flushToDisk: true);
    }
    public ProtocolAssociation Read()
    {
        using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserKey);
        using var userCommand = user?.OpenSubKey("shell\\open\\command");
        using var choice = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChoiceKey);
        var progId = choice?.GetValue("ProgId") as string;
        // The ProgId becomes a ClassesRoot subkey name, so an empty value or one containing path
        // separators aborts before anything is opened.
        if (progId is not null && (progId.Length == 0 || progId.IndexOfAny(['\\', '/']) >= 0))
            throw new IOException("系统默认协议关联无效，未修改关联。");
        using var machine = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId ?? "priletor");
        using var machineCommand = machine?.OpenSubKey("shell\\open\\command");
        using var machineOpen = machine?.OpenSubKey("shell\\open");
        using var userOpen = user?.OpenSubKey("shell\\open");
        using var userShell = user?.OpenSubKey("shell");
        using var machineShell = machine?.OpenSubKey("shell");
        // The last flag is set when any handler other than a plain command string is present:
        // DelegateExecute, ddeexec, a non-open default verb or an ExplorerCommandHandler.
        return new(user is not null, Text(userCommand), Marker(user), Text(machineCommand), Marker(machine),
            HasDelegate(userCommand) || HasDelegate(machineCommand) || HasAlternateOpen(userOpen, userShell) || HasAlternateOpen(machineOpen, machineShell) || userOpen?.GetValue("ExplorerCommandHandler") is not null || machineOpen?.GetValue("ExplorerCommandHandler") is not null,
            progId);
    }
    private static string? Text(Microsoft.Win32.RegistryKey? key) =>
        key?.GetValue("", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    private static bool Marker(Microsoft.Win32.RegistryKey? key) =>
        key is not null && key.GetValueNames().Contains("URL Protocol", StringComparer.OrdinalIgnoreCase);
    private static bool HasDelegate(Microsoft.Win32.RegistryKey? key) =>
        key is not null && key.GetValueNames().Contains("DelegateExecute", StringComparer.OrdinalIgnoreCase);
    private static bool HasAlternateOpen(Microsoft.Win32.RegistryKey? open, Microsoft.Win32.RegistryKey? shell) =>
        open is not null && open.GetSubKeyNames().Contains("ddeexec", StringComparer.OrdinalIgnoreCase) ||
        Text(shell) is { Length: > 0 } value && !string.Equals(value, "open", StringComparison.OrdinalIgnoreCase);
    public void Backup()
    {
        PrepareDirectory();
        // Each backup gets a fresh GUID name, so earlier backups are never overwritten.
        var backupBase = Path.Combine(_directory, "priletor-before-" + Guid.NewGuid().ToString("N"));
        using var existing = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UserKey);
        if (existing is null)
        {
            // When the key is absent, a marker file records that nothing existed, so there is
            // still a record of the prior state.
            using var marker = new FileStream(backupBase + ".absent", FileMode.CreateNew, FileAccess.Write, FileShare.None);
            marker.Write("HKCU\\Software\\Classes\\priletor did not exist."u8);
            marker.Flush(flushToDisk: true);
            return;
        }
        var temporary = backupBase + ".tmp";
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "reg.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            ArgumentList = { "export", "HKCU\\" + UserKey, temporary },
        }) ?? throw new IOException("无法备份旧协议，未接管。");
        // Both streams are read before waiting, so a full output pipe cannot stall reg.exe until
        // the timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(10_000))
        {
            process.Kill();
            throw new IOException("旧协议备份超时，未接管。");
        }
        Task.WhenAll(output, error).GetAwaiter().GetResult();
        // A missing or empty export is treated as failure, and the registry is left untouched.
        if (process.ExitCode != 0 || !File.Exists(temporary) || new FileInfo(temporary).Length == 0)
            throw new IOException("无法备份旧协议，未接管。");
        RequireUnlinkedPath(temporary);
        // The export is flushed to disk before the rename, so a .reg name only ever points at a
        // complete file.
        using (var copied = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) copied.Flush(flushToDisk: true);
        File.Move(temporary, backupBase + ".reg");
    }

    public void Write(string command)
    {
        PrepareDirectory();
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UserKey, true);
        key.SetValue("", "URL:如影随形背单词", Microsoft.Win32.RegistryValueKind.String);
        key.SetValue("URL Protocol", "", Microsoft.Win32.RegistryValueKind.String);
        using var commandKey = key.CreateSubKey("shell\\open\\command", true);
        commandKey.SetValue("", command, Microsoft.Win32.RegistryValueKind.String);
        // Both keys are flushed before the shell is notified, so the shell sees the new
        // association.
        commandKey.Flush(); key.Flush(); SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
}
