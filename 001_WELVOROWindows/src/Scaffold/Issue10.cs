// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.UI { internal sealed class MainWindow : System.Windows.Window, IDisposable { public void Open(bool settings, bool activate) => throw new NotImplementedException(); public Task HandleDesktopLink(string link) => throw new NotImplementedException(); public void Dispose() { } } }
namespace WELVORO.Windows.Runtime { internal sealed class ClientStartupStatistics { } }
