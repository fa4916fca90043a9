using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WELVORO.Windows.QuickCapture;

// Captures every restorable representation Windows offers. Picture and file
// handles are cloned as bounded bytes and restored only by ClipboardNative.
// Unsupported handle-based formats fail closed instead of being silently lost.
internal sealed class ClipboardTextCapture
{
    internal const int CopyTimeoutMilliseconds = 500;
    private readonly Func<ICopySession> _createSession;

    internal ClipboardTextCapture(Func<ICopySession>? createSession = null)
    {
        _createSession = createSession ?? (() => new NativeCopySession());
    }

    /// <summary>
    /// Runs on a fresh STA thread because clipboard and input calls block; every failure completes
    /// with empty text.
    /// </summary>
    internal Task<TextSelection> Read()
    {
        // Continuations run asynchronously so callers never resume on the clipboard thread.
        var done = new TaskCompletionSource<TextSelection>(TaskCreationOptions.RunContinuationsAsynchronously);
        var clipboard = new Thread(() =>
        {
            try
            {
                using var session = _createSession();
                done.TrySetResult(Capture(session));
            }
            catch
            {
                done.TrySetResult(new(null));
            }
        })
        {
            IsBackground = true,
            Name = "PrileTor clipboard copy"
        };
        clipboard.SetApartmentState(ApartmentState.STA);
        try
        {
            clipboard.Start();
        }
        catch
        {
            done.TrySetResult(new(null));
        }
        return done.Task;
    }

    // Isolated from clipboard-sequence timing for deterministic restoration
    // tests. Production always starts from a clean backup and always tries to
    // put that exact backup back after one bounded text read.
    internal static TextSelection Capture(ICopySession session)
    {
        try
        {
            session.Backup();
            try
            {
                session.Copy();
                return new(session.WaitForCopy() ? session.ReadText() : null);
            }
            finally
            {
                // Restore the cloned formats, but never invent text. No update
                // or an unsupported representation stays nonsubmittable.
                session.Restore();
            }
        }
        catch
        {
            return new(null);
        }
    }

    /// <summary>
    /// Polls every 15 ms until the check succeeds or 500 ms pass.
    /// </summary>
    internal static bool WaitForUpdate(Func<bool> updated)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < CopyTimeoutMilliseconds)
        {
            if (updated())
                return true;
            Thread.Sleep(15);
        }
        return false;
    }

    internal static bool OpenWithRetry(Func<bool> open, Action<int> pause)
    {
        // Other applications can briefly hold the process-wide clipboard while
        // formatting or previewing an image. Retry the same native open only.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            if (open())
                return true;
            if (attempt < 7)
                pause(15);
        }
        return false;
    }

    private sealed class NativeCopySession : NativeWindow, ICopySession
    {
        /// <summary>
        /// Explicit 40-byte layout matches the 64-bit INPUT structure, with the keyboard union at
        /// offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        private struct Input
        {
            [FieldOffset(0)] internal uint Type;
            [FieldOffset(8)] internal KeyboardInput Keyboard;
        }

        private struct KeyboardInput
        {
            internal ushort Key;
            internal ushort Scan;
            internal uint Flags;
            internal uint Time;
            internal nuint Extra;
        }

        private ClipboardNative.Prepared? _backup;
        private uint _beforeCopy;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        internal NativeCopySession()
        {
            // HWND_MESSAGE is the native parent id. The private window receives
            // no user interaction; it only gives the clipboard owner identity.
            CreateHandle(new CreateParams { Caption = "PrileTor clipboard", Parent = new(-3) });
        }

        private void Open()
        {
            if (!OpenWithRetry(() => ClipboardNative.OpenClipboard(Handle), Thread.Sleep))
                throw new Win32Exception();
        }

        public void Backup()
        {
            Open();
            try
            {
                _backup = new(ClipboardSnapshot.Capture());
            }
            finally
            {
                _ = ClipboardNative.CloseClipboard();
            }
        }

        public void Copy()
        {
            // The sequence number before the keystrokes lets WaitForCopy see only a later
            // clipboard change.
            _beforeCopy = ClipboardNative.GetClipboardSequenceNumber();
            var combo = new[]
            {
                Key(0x11, false), Key(0x43, false), Key(0x43, true), Key(0x11, true)
            };
            uint sent = SendInput((uint)combo.Length, combo, Marshal.SizeOf<Input>());
            // If the sequence was cut short, the key releases are sent so Ctrl and C are not left
            // held.
            if (sent > 0 && sent < combo.Length)
                _ = SendInput(2, [Key(0x43, true), Key(0x11, true)], Marshal.SizeOf<Input>());
        }

        public bool WaitForCopy() => WaitForUpdate(() => ClipboardNative.GetClipboardSequenceNumber() != _beforeCopy);

        public string? ReadText()
        {
            Open();
            try { return ClipboardSnapshot.Capture(true).Text(); }
            finally { _ = ClipboardNative.CloseClipboard(); }
        }

        public void Restore()
        {
            Open();
            try
            {
                // A missing backup counts as failure, so Capture falls to empty text.
                if (_backup is null || !_backup.Restore())
                    throw new Win32Exception();
            }
            finally { _ = ClipboardNative.CloseClipboard(); }
        }

        public void Dispose()
        {
            // Frees backup handles the clipboard did not take, then the message-only window.
            _backup?.Dispose();
            DestroyHandle();
        }

        private static Input Key(ushort key, bool up) => new()
        {
            Type = 1,
            Keyboard = new() { Key = key, Flags = (uint)(up ? 2 : 0) }
        };
    }
}
