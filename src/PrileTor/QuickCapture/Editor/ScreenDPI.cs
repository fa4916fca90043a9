/*
 * Holds horizontal and vertical DPI and scale values as four public, mutable fields.
 */
namespace WELVORO.Windows.QuickCapture.Editor;

public struct ScreenDPI
{
    public double dpiX, dpiY, scaleX, scaleY;
}
