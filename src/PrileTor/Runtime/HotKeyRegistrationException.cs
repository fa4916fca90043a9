namespace WELVORO.Windows.Runtime;

/// <summary>
/// Thrown with no message or inner exception; only its type carries meaning.
/// </summary>
internal sealed class HotKeyRegistrationException : Exception
{
    public HotKeyRegistrationException()
    {
    }
}
