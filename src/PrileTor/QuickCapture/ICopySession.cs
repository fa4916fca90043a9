/*
 * Declares a disposable clipboard-style session with backup, copy, wait, read-text and restore
 * members.
 */
namespace WELVORO.Windows.QuickCapture;

internal interface ICopySession : IDisposable
{
    void Backup();
    void Copy();
    bool WaitForCopy();
    string? ReadText();
    void Restore();
}
