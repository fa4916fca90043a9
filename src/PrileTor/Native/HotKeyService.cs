/*
 * Registers global keyboard shortcuts against a hidden zero-size window and runs the matching
 * action when Windows posts a hotkey message to it. Configure replaces all registrations with two
 * fixed Ctrl+Alt shortcuts and up to three optional ones from settings, each under its own id. The
 * id-to-action map holds only those that registered.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using WELVORO.Windows.Models;

namespace WELVORO.Windows.Native;

internal sealed class HotKeyService : IDisposable
{
    private const uint NoRepeat = 0x4000;
    private const uint ControlAlt = 0x3;
    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _actions = new();
    private readonly Action _visible;
    private readonly Action _follow;
    private readonly Action _pause;
    private readonly Action _allWindows;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    public HotKeyService(Action visible, Action follow, Action pause, Action allWindows)
    {
        _visible = visible;
        _follow = follow;
        _pause = pause;
        _allWindows = allWindows;
        _source = new HwndSource(new HwndSourceParameters("WELVORO keyboard input")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        });
        _source.AddHook(OnMessage);
    }

    /// <summary>
    /// Every registration is attempted even after one fails; the result is true only if all
    /// succeeded. Ids 1 and 5 both run the visibility action.
    /// </summary>
    public bool Configure(ClientSettings settings)
    {
        UnregisterAll();
        var ok = true;
        ok &= Register(1, ControlAlt | NoRepeat, 'H', _visible);
        ok &= Register(3, ControlAlt | NoRepeat, 'P', _pause);
        ok &= RegisterCustom(2, settings.FollowToggleShortcut, _follow);
        ok &= RegisterCustom(4, settings.HideAllShortcut, _allWindows);
        ok &= RegisterCustom(5, settings.HideFollowShortcut, _visible);
        return ok;
    }

    /// <summary>
    /// Null means no shortcut is configured and counts as success; a string that does not parse
    /// counts as failure.
    /// </summary>
    private bool RegisterCustom(int id, string? value, Action action)
    {
        if (value is null) return true;
        if (!KeyboardShortcutSpec.TryParse(value, out var spec) || spec is null) return false;
        return Register(id, spec.Modifiers | NoRepeat, spec.VirtualKey, action);
    }

    private bool Register(int id, uint modifiers, uint key, Action action)
    {
        // A failed registration is not recorded, so UnregisterAll releases only ids this window
        // holds.
        if (!RegisterHotKey(_source.Handle, id, modifiers, key)) return false;
        _actions.Add(id, action);
        return true;
    }

    private nint OnMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // 0x0312 is WM_HOTKEY, whose wParam carries the registered id.
        if (message == 0x0312 && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            action();
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source.RemoveHook(OnMessage);
        _source.Dispose();
    }

    private void UnregisterAll()
    {
        foreach (var id in _actions.Keys) UnregisterHotKey(_source.Handle, id);
        _actions.Clear();
    }
}
