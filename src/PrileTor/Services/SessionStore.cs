using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WELVORO.Windows.Configuration;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Services;

/// <summary>
/// LearningFeed's default store. The session holds the credential, so it is kept in one file
/// under State, protected for the current Windows user, written atomically and never through a
/// link. A missing file loads as a new session; a file that fails to load is left untouched.
/// </summary>
internal sealed class SessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrileTor.DesktopSession.v2");
    private readonly object _gate = new();
    private DesktopSession? _saved;

    private static string SessionFile => Path.Combine(AppPaths.StateDirectory, "session.dat");

    public DesktopSession LoadOrCreate()
    {
        lock (_gate)
        {
            RejectLink();
            byte[] protectedBytes;
            try { protectedBytes = File.ReadAllBytes(SessionFile); }
            catch (FileNotFoundException) { _saved = null; return new(); }
            // A CryptographicException (another Windows user, damaged data) reaches the caller as
            // it is, and nothing is rebuilt in its place.
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            DesktopSession session;
            try
            {
                using (var document = JsonDocument.Parse(bytes)) Wire.UniqueFields(document.RootElement);
                session = JsonSerializer.Deserialize<DesktopSession>(bytes, Wire.Json) ?? throw Wire.Invalid();
                session.ValidateIdentity();
            }
            catch (JsonException error) { throw new SessionStateException("本机会话数据无效，原文件已保留，不会重建身份。", error); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            _saved = session;
            return session;
        }
    }

    public void Save(DesktopSession session)
    {
        lock (_gate)
        {
            Write(session);
        }
    }

    /// <summary>
    /// The cursor writer runs in the background, so a cursor snapshot may arrive after a newer
    /// session was saved. It is written only while it still belongs to the last saved session,
    /// credentials and batch, and is not behind its progress.
    /// </summary>
    public void SaveCursor(DesktopSession session)
    {
        lock (_gate)
        {
            if (_saved is { } last
                && (last.SessionId != session.SessionId
                    || last.Credential != session.Credential
                    || last.PendingCredential != session.PendingCredential
                    || last.Batch?.RequestId != session.Batch?.RequestId
                    || session.ProgressSequence < last.ProgressSequence)) return;
            Write(session);
        }
    }

    private void Write(DesktopSession session)
    {
        // Checked before any file is created, so a session that could not be loaded back never
        // replaces the current file.
        session.ValidateIdentity();
        RejectLink();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(session, Wire.Json);
        byte[] protectedBytes;
        try { protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        SettingsStore.WriteAtomically(SessionFile, file => file.Write(protectedBytes));
        _saved = session;
    }

    private static void RejectLink() => SettingsStore.RejectLink(SessionFile, "会话文件不能指向目录外。");
}
