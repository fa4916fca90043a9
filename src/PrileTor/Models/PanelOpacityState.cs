/*
 * Derives panel opacity from a transparency percent, pointer and interaction flags, and a flash
 * multiplier.
 */
namespace WELVORO.Windows.Models;

internal sealed class PanelOpacityState
{
    public int TransparencyPercent { get; set; }
    public bool PointerInside { get; set; }
    public bool IsInteracting { get; set; }
    public bool IsEmphasized => PointerInside || IsInteracting;

    public double EffectiveOpacity
    {
        get
        {
            // Hovering or interacting always forces full opacity.
            if (IsEmphasized) return 1;
            // Clamping at 80 keeps opacity at 0.2 or above. A value of 30 gives 0.7.
            var preference = 1 - Math.Clamp(TransparencyPercent, 0, 80) / 100d;
            // A non-finite flash counts as 1. A flash of 0.5 at 30 percent gives 0.35.
            var flash = double.IsFinite(FlashMultiplier)
                ? Math.Clamp(FlashMultiplier, 0, 1)
                : 1;
            return preference * flash;
        }
    }

    public double FlashMultiplier { get; set; } = 1;
}
