namespace WELVORO.Windows.QuickCapture;

/// <summary>
/// One clipboard format and a private copy of its bytes; bitmaps hold width, height, then pixels.
/// </summary>
internal sealed record ClipboardPart(uint Format, byte[] Bytes);
