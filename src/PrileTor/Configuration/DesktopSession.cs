using System.Text.Json;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Configuration;

/// <summary>Persisted standalone desktop learner/progression state. Secrets stay on-device only.</summary>
internal sealed record DesktopSession
{
    /// <summary>
    /// ValidateIdentity accepts only schema 2, so a session stored with any other version is
    /// rejected.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public string ServiceOrigin { get; init; } = ClientEnvironment.Api.AbsoluteUri;
    /// <summary>
    /// A fresh session gets new identifiers; a loaded one keeps its stored values, which must parse
    /// as "D"-format GUIDs.
    /// </summary>
    public string DeviceId { get; init; } = Guid.NewGuid().ToString();
    public string SessionId { get; init; } = Guid.NewGuid().ToString();
    public string? Credential { get; init; }
    public string? PendingCredential { get; init; }

    /// <summary>A firstToken request may have reached the server before its response was lost.</summary>
    public bool PendingAuthentication { get; init; }

    /// <summary>Locally persisted learning content + progress, shown offline and reconciled on reconnect.</summary>
    public WelvoroBatch? Batch { get; init; }

    /// <summary>Strictly monotonic per-session progress counter.</summary>
    public long ProgressSequence { get; init; }

    /// <summary>The learner has to sign in explicitly.</summary>
    public bool RequiresExplicitLogin { get; init; }

    /// <summary>Exact 256-bit lowercase hex credential shape.</summary>
    public static bool ValidCredential(string? value) => value is { Length: 64 } &&
        value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public void ValidateIdentity()
    {
        // Pending authentication needs a pending credential, and a stored credential may never
        // equal the pending one.
        if (PendingAuthentication && PendingCredential is null ||
            SchemaVersion != 2 || ServiceOrigin != ClientEnvironment.Api.AbsoluteUri ||
            !Guid.TryParseExact(DeviceId, "D", out _) || !Guid.TryParseExact(SessionId, "D", out _) ||
            Credential is not null && !ValidCredential(Credential) ||
            PendingCredential is not null && !ValidCredential(PendingCredential) ||
            Credential is null && Batch is not null && !Batch.IsLocalDemo ||
            Credential is not null && Credential == PendingCredential || ProgressSequence < 0)
        {
            // Every broken rule leads to the same error, so the caller cannot tell which rule
            // failed.
            throw Wire.Invalid();
        }
    }
}
