/*
 * Parses canonical shortcut strings such as "control+shift+KeyK" into a modifier mask and virtual
 * key code. Exactly one spelling is accepted: distinct modifiers in the order control, option,
 * shift, command, then a key. Any other input returns false with a null shortcut.
 */
namespace WELVORO.Windows.Models;

internal sealed record KeyboardShortcutSpec(uint Modifiers, uint VirtualKey)
{
    /// <summary>
    /// The bit values match the Win32 hotkey flags for Alt, Control, Shift and Windows.
    /// </summary>
    private const uint Alt = 0x0001, Control = 0x0002, Shift = 0x0004, Windows = 0x0008;
    public static bool TryParse(string? canonicalValue, out KeyboardShortcutSpec? shortcut)
    {
        // TAMPERING BOUNDARY: values are persisted but application-controlled
        // and never forwarded to the website.
        shortcut = null;
        if (canonicalValue is null) return false;
        var parts = canonicalValue.Split('+');
        // The last segment is the key, and at least one modifier must precede it.
        if (parts.Length < 2 || !TryKey(parts[^1], out var key)) return false;
        uint modifiers = 0;
        foreach (var part in parts[..^1])
        {
            var bit = part switch { "control" => Control, "option" => Alt, "shift" => Shift, "command" => Windows, _ => 0u };
            // An unknown or repeated modifier fails, as in "control+control+KeyA".
            if (bit == 0 || (modifiers & bit) != 0) return false;
            modifiers |= bit;
        }
        // Shift alone is not enough, so "shift+KeyA" fails.
        if ((modifiers & (Control | Alt | Windows)) == 0) return false;
        var normalized = new List<string>(5);
        if ((modifiers & Control) != 0) normalized.Add("control");
        if ((modifiers & Alt) != 0) normalized.Add("option");
        if ((modifiers & Shift) != 0) normalized.Add("shift");
        if ((modifiers & Windows) != 0) normalized.Add("command");
        normalized.Add(parts[^1]);
        // Rebuilding in canonical order rejects reordered input. "shift+control+KeyA" has valid
        // bits but rebuilds as "control+shift+KeyA".
        if (!string.Equals(canonicalValue, string.Join('+', normalized), StringComparison.Ordinal)) return false;
        shortcut = new KeyboardShortcutSpec(modifiers, key);
        return true;
    }

    private static bool TryKey(string name, out uint key)
    {
        key = 0; int number;
        // For letters and digits the ASCII code is the virtual key, so 'A' gives 0x41.
        if (name.Length == 4 && name.StartsWith("Key", StringComparison.Ordinal)
            && name[3] is >= 'A' and <= 'Z') key = name[3];
        else if (name.Length == 6 && name.StartsWith("Digit", StringComparison.Ordinal)
            && name[5] is >= '0' and <= '9') key = name[5];
        else key = name switch {
            "ArrowLeft" => 0x25, "ArrowUp" => 0x26, "ArrowRight" => 0x27, "ArrowDown" => 0x28,
            "Space" => 0x20, "Enter" => 0x0D, _ => 0u };
        if (key != 0) return true;
        // For F keys, "F5" yields 0x70+4 = 0x74. "F05" parses as 5 but fails the round-trip check,
        // and "F13" is out of range.
        if (name.Length is < 2 or > 3 || name[0] != 'F' || !int.TryParse(name.AsSpan(1), out number)
            || number is < 1 or > 12 || !string.Equals(name, $"F{number}", StringComparison.Ordinal)) return false;
        key = (uint)(0x70 + number - 1);
        return true;
    }

    /// <summary>
    /// `TryParse` does not consult this set, so callers check it separately.
    /// </summary>
    public static readonly HashSet<string> ReservedCanonicalValues = new(StringComparer.Ordinal)
    {
        "control+option+KeyH", "control+option+KeyP", "command+KeyA", "command+KeyC",
        "command+KeyF", "command+KeyH", "command+KeyM", "command+KeyN", "command+KeyO",
        "command+KeyP", "command+KeyQ", "command+KeyR", "command+KeyS", "command+KeyT",
        "command+KeyV", "command+KeyW", "command+KeyX", "command+KeyZ", "command+Space",
        "command+ArrowLeft", "command+ArrowRight", "command+ArrowUp", "command+ArrowDown",
        "control+Space", "shift+command+KeyT", "shift+command+KeyW", "shift+command+KeyZ",
        "control+command+Space",
    };
}
