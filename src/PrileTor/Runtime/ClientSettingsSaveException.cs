namespace WELVORO.Windows.Runtime;

internal sealed class ClientSettingsSaveException : Exception
{
    /// <summary>
    /// Message is left null so the inner exception carries the detail.
    /// </summary>
    public ClientSettingsSaveException(Exception innerException)
        : base(null, innerException)
    {
    }
}
