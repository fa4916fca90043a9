using System.IO;

namespace WELVORO.Windows.Services;

internal static class ProtocolRegistration
{
    /// <summary>
    /// The launcher takes the link as its only argument (ActivationRequest.Parse), so the link is
    /// quoted as one argument.
    /// </summary>
    public static string CommandFor(string executable)
    {
        // A quote would end the quoted path early, and the shell fills %-placeholders anywhere in
        // the command, so a path holding either can't be written as a command.
        if (executable.IndexOfAny(['"', '%']) >= 0)
            throw new IOException("客户端路径无法用于网页唤起。");
        return $"\"{executable}\" \"%1\"";
    }

    /// <summary>The decision; ask is called at most once and says whether the learner agreed.</summary>
    public static ProtocolRegistrationResult Ensure(IProtocolRegistrationStore store, string executable, Func<bool> ask)
    {
        var command = CommandFor(executable);
        if (IsEnabled(store.Read(), command)) return ProtocolRegistrationResult.AlreadyEnabled;
        if (store.WasPrompted) return ProtocolRegistrationResult.Skipped;
        // Marked before asking, so the learner is asked only once even if the answer never arrives.
        store.MarkPrompted();
        if (!ask()) return ProtocolRegistrationResult.Declined;
        store.Backup();
        store.Write(command);
        return ProtocolRegistrationResult.Enabled;
    }

    /// <summary>
    /// A ProgId the user chose overrides the user's key, and the shell then runs the key it names;
    /// without either, nothing of the user's is in effect.
    /// </summary>
    private static bool IsEnabled(ProtocolAssociation association, string command)
    {
        if (association.OtherHandler) return false;
        if (association.ProgId is not null)
            return association.MachineMarker && string.Equals(association.MachineCommand, command, StringComparison.Ordinal);
        return association.UserKeyExists && association.UserMarker && string.Equals(association.UserCommand, command, StringComparison.Ordinal);
    }
}
