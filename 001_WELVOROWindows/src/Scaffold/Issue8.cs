// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.Services
{
    internal sealed record ProtocolAssociation(bool UserKeyExists, string? UserCommand, bool UserMarker, string? MachineCommand, bool MachineMarker, bool OtherHandler, string? ProgId);
    internal static class ProtocolRegistration
    {
        public static string CommandFor(string executable) => throw new NotImplementedException();
        /// <summary>The decision; ask is called at most once and says whether the learner agreed.</summary>
        public static ProtocolRegistrationResult Ensure(IProtocolRegistrationStore store, string executable, Func<bool> ask) => throw new NotImplementedException();
    }
}
