/*
 * Lists the editor's mouse modes, from default through the drawing tools to mosaic, each with a
 * fixed value.
 */
namespace WELVORO.Windows.QuickCapture.Editor;

public enum ScreenCutMouseType
{
    Default = 0, DrawMouse = 1, MoveMouse = 2, DrawRectangle = 3,
    DrawEllipse = 4, DrawArrow = 5, DrawText = 6, DrawInk = 7,
    DrawMosaic = 8
}
