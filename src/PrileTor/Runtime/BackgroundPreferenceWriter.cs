using WELVORO.Windows.Models;
using WELVORO.Windows.Services;

namespace WELVORO.Windows.Runtime;

/// <summary>
/// Saves window preferences: Save and SaveAsync for changes that must reach disk, Enqueue for the
/// rest, whose failure goes to the failed callback.
/// </summary>
internal sealed class BackgroundPreferenceWriter(Action<LocalState> save, Action<Exception> failed) : BackgroundWriter<LocalState>(save, failed);
