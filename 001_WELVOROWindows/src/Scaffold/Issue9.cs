// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.QuickCapture.Editor
{
    internal sealed class ScreenCut(System.Windows.Media.Imaging.BitmapSource screen, System.Windows.Rect selection, double scaleX, double scaleY) : System.Windows.Window, IDisposable
    {
        public Func<System.Windows.Media.Imaging.BitmapSource, bool>? SaveRequested { get; init; }
        public Func<System.Windows.Media.Imaging.BitmapSource, bool>? CopyRequested { get; init; }
        public Action? MembershipRequested { get; init; }
        public void Open() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
