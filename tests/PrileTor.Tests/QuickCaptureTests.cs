using WELVORO.Windows.QuickCapture;

namespace WELVORO.Windows.Tests;

/// <summary>The clipboard text that quick capture reads after its copy, without Windows' clipboard.</summary>
public sealed class QuickCaptureTests
{
    [Fact]
    public void ClipboardTextStopsAtItsTerminatorAndBrokenUtf16GivesNoText()
    {
        static string? Text(params byte[] bytes) => new ClipboardSnapshot([new ClipboardPart(13, bytes)]).Text();

        Assert.Equal("ab", Text(0x61, 0, 0x62, 0, 0, 0, 0x63, 0));
        // An unpaired high surrogate before the terminator.
        Assert.Null(Text(0x61, 0, 0x00, 0xD8, 0, 0));
    }
}
