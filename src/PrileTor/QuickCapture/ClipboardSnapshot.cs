using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WELVORO.Windows.QuickCapture;

internal sealed record ClipboardSnapshot(ClipboardPart[] Parts)
{
    /// <summary>
    /// One cap of 16 MiB shared by all formats in a snapshot.
    /// </summary>
    internal const int MaximumBytes = 16 * 1024 * 1024;

    // This is a closed allowlist. Anything handle-based or unexpected makes
    // readiness and cleanup fail instead of guessing how Windows will restore it.
    internal static bool Supported(uint format, string name) =>
        format is 1 or 2 or 7 or 8 or 13 or 15 or 16 or 17 ||
        format >= 0xc000 && name is "Rich Text Format" or "Rich Text Format Without Objects" or "HTML Format" or
            "PNG" or "image/png" or "FileNameW" or "JFIF" or "Preferred DropEffect" or "Shell Object Offsets" or
            "Shell IDList Array" or "FileName" or "UniformResourceLocator" or "UniformResourceLocatorW" or
            "CanIncludeInClipboardHistory" or "CanUploadToCloudClipboard" or "ExcludeClipboardContentFromMonitorProcessing";

    internal static ClipboardSnapshot Capture(bool textOnly = false)
    {
        // Clipboards can expose many private formats, so enumeration and the
        // copied bytes are both capped.
        var formats = textOnly ? new List<uint> { 13 } : Formats();
        // 100,000 UTF-16 characters plus a two-byte terminator.
        const int textLimit = 200_002;
        var parts = new List<ClipboardPart>();
        int total = 0;
        foreach (uint format in formats)
        {
            // In text-only mode a missing text format yields an empty snapshot rather than an
            // error.
            if (textOnly && !ClipboardNative.IsClipboardFormatAvailable(13))
                continue;
            if (!Supported(format, ClipboardNative.FormatName(format)))
                throw new InvalidDataException();
            nint handle = ClipboardNative.GetClipboardData(format);
            if (handle == 0)
                throw new InvalidDataException();
            // Windows still owns this handle; it is only copied, within bounds,
            // and the original memory is never mutated.
            var bytes = format == 2
                ? ClipboardNative.ReadBitmap(handle)
                : ClipboardNative.ReadMemory(handle, textOnly ? textLimit : MaximumBytes - total);
            // Checked addition so overflow throws instead of wrapping past the cap.
            total = checked(total + bytes.Length);
            if (total > MaximumBytes)
                throw new InvalidDataException();
            parts.Add(new ClipboardPart(format, bytes));
        }
        return new(parts.ToArray());
    }

    private static List<uint> Formats()
    {
        var result = new List<uint>();
        uint format = 0;
        while (true)
        {
            // Last error is cleared first because a zero result means either end of list or
            // failure.
            Marshal.SetLastPInvokeError(0);
            format = ClipboardNative.EnumClipboardFormats(format);
            if (format is 0)
            {
                if (Marshal.GetLastPInvokeError() is not 0)
                    throw new InvalidDataException();
                break;
            }
            // More than 64 formats is treated as unsupported rather than truncated.
            if (result.Count >= 64)
                throw new InvalidDataException();
            result.Add(format);
        }
        return result;
    }

    /// <summary>
    /// Returns the Unicode text up to its first null, or null when absent, malformed, over the
    /// limit or blank.
    /// </summary>
    internal string? Text()
    {
        var bytes = Parts.FirstOrDefault(p => p.Format == 13)?.Bytes;
        if (bytes is null || bytes.Length % 2 is not 0 || bytes.Length > 200_002)
            return null;
        int terminator = -1;
        // Scans whole UTF-16 units so a zero high byte of one character is not taken for a
        // terminator.
        for (int i = 0; i < bytes.Length; i += 2)
        {
            if (bytes[i] is 0 && bytes[i + 1] is 0)
            {
                terminator = i;
                break;
            }
        }
        if (terminator is < 0 or > 200_000)
            return null;
        // Throwing on invalid UTF-16 makes broken text fall to the null result.
        string copied;
        try { copied = new UnicodeEncoding(false, false, true).GetString(bytes, 0, terminator); }
        catch (DecoderFallbackException) { return null; }
        return string.IsNullOrWhiteSpace(copied) ? null : copied;
    }
}
