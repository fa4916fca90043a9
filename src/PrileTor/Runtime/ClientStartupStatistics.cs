namespace WELVORO.Windows.Runtime;

/// <summary>
/// The type of App's startup statistics field. Nothing reads startup timings, so it records none.
/// </summary>
internal sealed class ClientStartupStatistics
{
}
