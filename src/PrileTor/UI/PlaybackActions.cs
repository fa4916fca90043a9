namespace WELVORO.Windows.UI;

/// <summary>Callbacks invoked by the playback window. Delegates keep the
/// window a pure view with no player coupling. Lookup is optional.</summary>
internal sealed record PlaybackActions(
    Action Open,
    Action Previous,
    Action Pause,
    Action Next,
    Action ToggleVisible,
    Action Speak,
    Action? Lookup = null);  // optional, may be null
