namespace Copyra.Services;

/// <summary>
/// 应用自动更新服务接口
/// </summary>
public interface IUpdateService : IDisposable
{
    /// <summary>
    /// 检查是否有可用更新
    /// </summary>
    /// <returns>更新检查结果</returns>
    Task<UpdateCheckResult> CheckForUpdateAsync();

    /// <summary>
    /// 获取当前应用版本
    /// </summary>
    string CurrentVersion { get; }

    /// <summary>
    /// 启动自动检查（定时器）
    /// </summary>
    void StartAutoCheck();

    /// <summary>
    /// 停止自动检查
    /// </summary>
    void StopAutoCheck();

    /// <summary>
    /// 标记某个版本为已忽略
    /// </summary>
    /// <param name="version">版本号</param>
    void IgnoreVersion(string version);

    /// <summary>
    /// 清除所有已忽略的版本
    /// </summary>
    void ClearIgnoredVersions();

    /// <summary>
    /// 发现可用更新事件
    /// </summary>
    event EventHandler<UpdateCheckResult>? UpdateAvailable;
}
