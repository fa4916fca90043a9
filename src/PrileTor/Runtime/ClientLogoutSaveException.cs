namespace WELVORO.Windows.Runtime;

internal sealed class ClientLogoutSaveException : Exception
{
    /// <summary>
    /// The user-facing message depends on whether the settings half of sign-out was saved.
    /// </summary>
    public ClientLogoutSaveException(bool settingsSaved, Exception innerException)
        : base(settingsSaved
            ? "本机已停止显示账号内容，退出标记已保存；加密会话清理失败，请重试退出登录。"
            : "本机已停止显示账号内容，但退出状态未能保存；请保持程序打开，恢复 State 写入权限后重试退出登录。",
            innerException)
    {
    }
}
