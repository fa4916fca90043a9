using System.IO;

namespace WELVORO.Windows.Services;

/// <summary>
/// The backend refused the account and its content was taken off the screen, but the local session
/// could not be cleared. An IOException, so the callers' State-failure handling applies to it.
/// </summary>
internal sealed class LearningIsolationException(ApiException rejection, Exception inner)
    : IOException("账号学习内容已停止显示，但本机会话未能清除，请恢复 State 写入权限后重试。", inner)
{
    public ApiException Rejection => rejection;
}
