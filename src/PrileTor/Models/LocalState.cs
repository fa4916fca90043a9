/*
 * An immutable record of client state, changed by copying with `with`. By default the floating
 * window is enabled, the font is "Segoe UI" and the expanded size is 360 by 260, and both window
 * placements stay null until set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WELVORO.Windows.Models;

public sealed record LocalState
{
    public ClientSettings Settings { get; init; } = new();
    public bool FloatingWindowEnabled { get; init; } = true;
    public bool Paused { get; init; }
    public bool RequiresExplicitLogin { get; init; }
    public bool LoginRecoveryAllowed { get; init; }
    public string FontFamily { get; init; } = "Segoe UI";
    public WindowPlacement? FixedWindow { get; init; }
    public WindowPlacement? FollowWindow { get; init; }
    public double ExpandedWidth { get; init; } = 360;
    public double ExpandedHeight { get; init; } = 260;
}

public sealed record WindowPlacement(int X, int Y);
