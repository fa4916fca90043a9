using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace WELVORO.Windows.QuickCapture;

internal static class ClipboardNative
{
    [DllImport("user32.dll", SetLastError=true)] internal static extern bool OpenClipboard(nint window);
    [DllImport("user32.dll")] internal static extern bool CloseClipboard();
    [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] internal static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError=true)] internal static extern uint EnumClipboardFormats(uint format);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int GetClipboardFormatName(uint format, StringBuilder name, int length);
    [DllImport("user32.dll")] internal static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")] internal static extern bool EmptyClipboard();
    [DllImport("user32.dll")] internal static extern nint SetClipboardData(uint format, nint handle);
    [DllImport("kernel32.dll")] private static extern nuint GlobalSize(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint size);
    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint memory);
    [DllImport("gdi32.dll")] private static extern int GetObjectW(nint bitmap, int size, out BitmapInfo value);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bytes, ref DibHeader header, uint usage);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref DibHeader header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);

    /// <summary>
    /// Only registered formats (0xC000 and up) have names; predefined ones return an empty name.
    /// </summary>
    internal static string FormatName(uint format)
    {
        if (format < 0xc000)
            return "";
        var value = new StringBuilder(256);
        return GetClipboardFormatName(format, value, value.Capacity) > 0 ? value.ToString() : "";
    }

    /// <summary>
    /// Copies a global memory block, rejecting empty blocks or ones larger than the caller's
    /// remaining budget.
    /// </summary>
    internal static byte[] ReadMemory(nint handle, int maximum)
    {
        nuint size = GlobalSize(handle);
        if (size == 0 || size > (nuint)maximum)
            throw new InvalidDataException();
        nint memory = GlobalLock(handle);
        if (memory == 0)
            throw new InvalidDataException();
        try
        {
            var bytes = new byte[(int)size];
            Marshal.Copy(memory, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            // Unlock runs even if the copy throws, so the lock count is never left raised.
            _ = GlobalUnlock(handle);
        }
    }

    /// <summary>
    /// Serializes a bitmap as 8 bytes of width and height followed by 32-bit top-down-agnostic DIB
    /// rows.
    /// </summary>
    internal static byte[] ReadBitmap(nint handle)
    {
        if (GetObjectW(handle, Marshal.SizeOf<BitmapInfo>(), out var info) is 0)
            throw new InvalidDataException();
        var pixels = new byte[PixelBytes(info.Width, info.Height)];
        var header = Header(info.Width, info.Height);
        nint dc = CreateCompatibleDC(0);
        if (dc == 0)
            throw new InvalidDataException();
        try
        {
            // Fewer scan lines than the height means a partial read, which is rejected rather than
            // stored.
            if (GetDIBits(dc, handle, 0, (uint)info.Height, pixels, ref header, 0) != info.Height)
                throw new InvalidDataException();
        }
        finally
        {
            _ = DeleteDC(dc);
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(info.Width);
        writer.Write(info.Height);
        writer.Write(pixels);
        return stream.ToArray();
    }

    /// <summary>
    /// Four bytes per pixel, checked in 64 bits so 8 header bytes still fit the total cap; 100 by
    /// 50 gives 20000.
    /// </summary>
    private static int PixelBytes(int width, int height)
    {
        if (width <= 0 || height <= 0 || (long)width * height * 4 > ClipboardSnapshot.MaximumBytes - 8)
            throw new InvalidDataException();
        return width * height * 4;
    }

    private static DibHeader Header(int width, int height) => new()
    {
        Size = 40,
        Width = width,
        Height = height,
        Planes = 1,
        Bits = 32
    };

    /// <summary>
    /// Builds native handles for a snapshot ahead of time so restore only hands them over.
    /// </summary>
    internal sealed class Prepared : IDisposable
    {
        private readonly List<(uint Format, nint Handle)> _handles = new();

        internal Prepared(ClipboardSnapshot snapshot)
        {
            try
            {
                int length = 0;
                // Same 64-format cap as enumeration, so any accepted snapshot can be rebuilt.
                if (snapshot.Parts.Length > 64)
                    throw new InvalidDataException();
                foreach (var part in snapshot.Parts)
                {
                    length = checked(length + part.Bytes.Length);
                    // Rejects overflowing totals, formats outside the allowlist and duplicate
                    // formats, each of which SetClipboardData cannot restore faithfully.
                    if (length > ClipboardSnapshot.MaximumBytes ||
                        !ClipboardSnapshot.Supported(part.Format, FormatName(part.Format)) ||
                        _handles.Any(p => p.Format == part.Format))
                        throw new InvalidDataException();
                    nint handle;
                    if (part.Format == 2)
                    {
                        if (part.Bytes.Length < 8)
                            throw new InvalidDataException();
                        int width = BitConverter.ToInt32(part.Bytes, 0);
                        int height = BitConverter.ToInt32(part.Bytes, 4);
                        int pixels = PixelBytes(width, height);
                        // The stored size must match exactly what the header implies, or copying
                        // could overrun the section.
                        if (pixels != part.Bytes.Length - 8)
                            throw new InvalidDataException();
                        var header = Header(width, height);
                        handle = CreateDIBSection(0, ref header, 0, out var bits, 0, 0);
                        if (handle == 0)
                            throw new InvalidDataException();
                        // Added before copying so a later failure still frees this handle in
                        // Dispose.
                        _handles.Add((part.Format, handle));
                        Marshal.Copy(part.Bytes, 8, bits, pixels);
                    }
                    else
                    {
                        if (part.Bytes.Length == 0)
                            throw new InvalidDataException();
                        // Moveable, zero-initialized memory, as the clipboard requires for data
                        // handles.
                        handle = GlobalAlloc(0x0040 | 0x0002, (nuint)part.Bytes.Length);
                        if (handle == 0)
                            throw new InvalidDataException();
                        _handles.Add((part.Format, handle));
                        var memory = GlobalLock(handle);
                        if (memory == 0)
                            throw new InvalidDataException();
                        try
                        {
                            Marshal.Copy(part.Bytes, 0, memory, part.Bytes.Length);
                        }
                        finally
                        {
                            _ = GlobalUnlock(handle);
                        }
                    }
                }
            }
            catch
            {
                // Frees every handle made so far; a failed build never leaks or half-restores.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Must run with the clipboard open; returns false if any format was refused.
        /// </summary>
        internal bool Restore()
        {
            if (!EmptyClipboard())
                return false;
            bool ok = true;
            for (int i = 0; i < _handles.Count; i++)
            {
                var (format, handle) = _handles[i];
                if (SetClipboardData(format, handle) is 0)
                {
                    ok = false;
                }
                else
                {
                    // The clipboard now owns this handle, so it is zeroed to keep Dispose from
                    // freeing it.
                    _handles[i] = (format, 0);
                }
            }
            return ok;
        }

        /// <summary>
        /// Releases only handles the clipboard did not take: bitmaps via DeleteObject, others via
        /// GlobalFree.
        /// </summary>
        public void Dispose()
        {
            foreach (var (format, handle) in _handles)
            {
                if (handle is not 0)
                {
                    if (format == 2) _ = DeleteObject(handle);
                    else _ = GlobalFree(handle);
                }
            }
            _handles.Clear();
        }
    }

    private struct BitmapInfo
    {
        internal int Type;
        internal int Width;
        internal int Height;
        internal int WidthBytes;
        internal ushort Planes;
        internal ushort Bits;
        internal nint Pixels;
    }

    private struct DibHeader
    {
        internal uint Size;
        internal int Width;
        internal int Height;
        internal ushort Planes;
        internal ushort Bits;
        internal uint Compression;
        internal uint ImageSize;
        internal int X;
        internal int Y;
        internal uint Colors;
        internal uint Important;
    }
}
