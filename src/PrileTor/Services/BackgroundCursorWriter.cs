using WELVORO.Windows.Configuration;

namespace WELVORO.Windows.Services;

/// <summary>
/// Saves the learning cursor in the background, so moving between words never waits on disk. A
/// failed write is dropped: the next move writes the cursor again.
/// </summary>
internal sealed class BackgroundCursorWriter(Action<DesktopSession> save) : BackgroundWriter<DesktopSession>(save, _ => { });
