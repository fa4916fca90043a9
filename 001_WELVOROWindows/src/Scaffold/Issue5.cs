// TEMPORARY placeholder so the client reaches the method-body phase of the build while the gaps
// are filled. Deleted when the real class lands; this folder is gone before the client joins CI.
namespace WELVORO.Windows.Runtime
{
    internal sealed class BackgroundPreferenceWriter(Action<Models.LocalState> save, Action<Exception> failed) : IDisposable, IAsyncDisposable
    {
        public void Save(Models.LocalState state) => throw new NotImplementedException();
        public Task SaveAsync(Models.LocalState state) => throw new NotImplementedException();
        public void Enqueue(Models.LocalState state) => throw new NotImplementedException();
        public Task WhenIdle() => throw new NotImplementedException();
        public void Dispose() { }
        public ValueTask DisposeAsync() => default;
    }
}
namespace WELVORO.Windows.Services
{
    internal sealed class BackgroundCursorWriter(Action<Configuration.DesktopSession> save) : IDisposable
    {
        public void Enqueue(Configuration.DesktopSession session) => throw new NotImplementedException();
        public Task WhenIdle() => throw new NotImplementedException();
        public void Dispose() { }
    }
}
