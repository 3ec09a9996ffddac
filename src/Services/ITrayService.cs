namespace Copyra.Services;

/// <summary>
/// 系统托盘服务接口
/// </summary>
public interface ITrayService
{
    /// <summary>
    /// 初始化托盘图标
    /// </summary>
    void Initialize();

    /// <summary>
    /// 显示托盘图标
    /// </summary>
    void Show();

    /// <summary>
    /// 隐藏托盘图标
    /// </summary>
    void Hide();

    /// <summary>
    /// 显示托盘通知气泡
    /// </summary>
    /// <param name="title">标题</param>
    /// <param name="message">消息内容</param>
    void ShowNotification(string title, string message);

    /// <summary>
    /// 释放资源
    /// </summary>
    void Dispose();

    /// <summary>
    /// 显示窗口请求事件
    /// </summary>
    event EventHandler? ShowWindowRequested;

    /// <summary>
    /// 打开设置请求事件
    /// </summary>
    event EventHandler? SettingsRequested;

    /// <summary>
    /// 退出应用请求事件
    /// </summary>
    event EventHandler? ExitRequested;
}
