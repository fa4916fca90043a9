// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.Services
{
    internal sealed class SessionStore
    {
        public Configuration.DesktopSession LoadOrCreate() => throw new NotImplementedException();
        public void Save(Configuration.DesktopSession session) => throw new NotImplementedException();
        public void SaveCursor(Configuration.DesktopSession session) => throw new NotImplementedException();
    }
}
