using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 同步服务接口
/// </summary>
public interface ISyncService : IDisposable
{
    /// <summary>
    /// 同步状态变化事件
    /// </summary>
    event EventHandler<string>? SyncStatusChanged;

    /// <summary>
    /// 剪贴板项目导入事件
    /// </summary>
    event EventHandler<ClipItem>? ClipImported;

    /// <summary>
    /// 片段导入事件
    /// </summary>
    event EventHandler<SnippetSyncEventArgs>? SnippetImported;

    /// <summary>
    /// 是否正在同步
    /// </summary>
    bool IsSyncing { get; }

    /// <summary>
    /// 最后同步时间
    /// </summary>
    DateTimeOffset? LastSyncTime { get; }

    /// <summary>
    /// 启动同步服务
    /// </summary>
    void Start();

    /// <summary>
    /// 停止同步服务
    /// </summary>
    void Stop();

    /// <summary>
    /// 立即同步一次
    /// </summary>
    /// <param name="forceImport">是否强制重新导入</param>
    Task SyncNowAsync(bool forceImport = false);

    /// <summary>
    /// 导出单条剪贴板项目
    /// </summary>
    void ExportClip(ClipItem item);

    /// <summary>
    /// 导出单条片段
    /// </summary>
    void ExportSnippet(SnippetItem item, string folderId);

    /// <summary>
    /// 导出片段文件夹
    /// </summary>
    void ExportSnippetFolder(SnippetFolder folder);

    /// <summary>
    /// 通知删除单条剪贴板项目
    /// </summary>
    void NotifyClipDeleted(string clipId);

    /// <summary>
    /// 通知删除单条片段
    /// </summary>
    void NotifySnippetDeleted(string snippetId);

    /// <summary>
    /// 通知删除片段文件夹
    /// </summary>
    void NotifySnippetFolderDeleted(string folderId);

    /// <summary>
    /// 清空同步的剪贴板数据（文本块不动）；clearAllMachinesClips 为 true 时清除所有机器的剪贴板数据
    /// </summary>
    void ClearSyncData(bool clearAllMachinesClips = false);

    /// <summary>
    /// 探测本机 OneDrive 根目录路径；未探测到时返回 null
    /// </summary>
    string? DetectOneDrivePath();

    /// <summary>
    /// 触发片段导入事件
    /// </summary>
    void RaiseSnippetImported(SnippetSyncEventArgs args);
}
