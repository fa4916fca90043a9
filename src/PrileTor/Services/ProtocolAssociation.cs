namespace WELVORO.Windows.Services;

/// <summary>
/// What the registry holds for priletor://: the user's own key (HKCU\Software\Classes\priletor),
/// the key the shell resolves (the chosen ProgId, or priletor) and whether any handler other than
/// a plain command string is present.
/// </summary>
internal sealed record ProtocolAssociation(bool UserKeyExists, string? UserCommand, bool UserMarker, string? MachineCommand, bool MachineMarker, bool OtherHandler, string? ProgId);
