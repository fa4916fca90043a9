using System.Diagnostics;

namespace WELVORO.Windows.Runtime;

/// <summary>
/// When each step of this startup finished, measured from the start of App.OnStartup.
/// </summary>
internal sealed class ClientStartupStatistics
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(string Step, TimeSpan Elapsed)> _steps = [];

    public IReadOnlyList<(string Step, TimeSpan Elapsed)> Steps => _steps;

    public void Record(string step) => _steps.Add((step, _clock.Elapsed));
}
