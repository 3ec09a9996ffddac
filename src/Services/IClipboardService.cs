using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 剪贴板监听服务
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// 剪贴板内容变化事件
    /// </summary>
    event EventHandler<ClipItem>? ClipboardChanged;

    /// <summary>
    /// 开始监听剪贴板
    /// </summary>
    void StartMonitoring();

    /// <summary>
    /// 停止监听剪贴板
    /// </summary>
    void StopMonitoring();

    /// <summary>
    /// 获取历史记录
    /// </summary>
    IEnumerable<ClipItem> GetHistory(int limit = 0);

    /// <summary>
    /// 搜索历史记录
    /// </summary>
    IEnumerable<ClipItem> SearchHistory(string keyword);

    /// <summary>
    /// 删除指定项
    /// </summary>
    void DeleteClip(string id);

    /// <summary>
    /// 清空历史
    /// </summary>
    void ClearHistory();

    /// <summary>
    /// 将剪贴板项复制到系统剪贴板
    /// </summary>
    void CopyToClipboard(ClipItem item);

    /// <summary>
    /// 手动增加变化计数（用于应用内部剪贴板操作）
    /// </summary>
    void IncrementChangeCount();

    /// <summary>
    /// 是否正在监听
    /// </summary>
    bool IsMonitoring { get; }
}
