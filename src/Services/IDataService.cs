using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 数据存储服务
/// </summary>
public interface IDataService : IDisposable
{
    /// <summary>
    /// 数据文件目录
    /// </summary>
    string DataDirectory { get; }

    #region 剪贴板历史

    /// <summary>
    /// 保存剪贴板项
    /// </summary>
    void SaveClip(ClipItem item);

    /// <summary>
    /// 更新或插入剪贴板项
    /// </summary>
    void UpsertClip(ClipItem item);

    /// <summary>
    /// 获取剪贴板历史
    /// </summary>
    IEnumerable<ClipItem> GetClips(int limit = 0);

    /// <summary>
    /// 根据ID获取剪贴板项
    /// </summary>
    ClipItem? GetClipById(string id);

    /// <summary>
    /// 根据哈希获取剪贴板项
    /// </summary>
    ClipItem? GetClipByHash(string hash);

    /// <summary>
    /// 根据图片文件名获取剪贴板项
    /// </summary>
    ClipItem? GetClipByImageFileName(string fileName);

    /// <summary>
    /// 更新剪贴板项
    /// </summary>
    void UpdateClip(ClipItem item);

    /// <summary>
    /// 删除剪贴板项
    /// </summary>
    void DeleteClip(string id);

    /// <summary>
    /// 清空剪贴板历史
    /// </summary>
    void ClearClips();

    /// <summary>
    /// 搜索剪贴板
    /// </summary>
    IEnumerable<ClipItem> SearchClips(string keyword);

    /// <summary>
    /// 获取剪贴板总数
    /// </summary>
    int GetClipCount();

    /// <summary>
    /// 清理旧记录
    /// </summary>
    void CleanupOldClips(int maxCount);

    /// <summary>
    /// 自动清理超过指定天数的历史记录
    /// </summary>
    void CleanupClipsOlderThan(int days);
    #endregion

    #region 剪贴板文件夹

    /// <summary>
    /// 获取所有剪贴文件夹（按索引排序）
    /// </summary>
    IEnumerable<ClipFolder> GetClipFolders();

    /// <summary>
    /// 获取指定文件夹的项目
    /// </summary>
    ClipFolder? GetClipFolderWithItems(string folderId, int maxItems = 10);

    /// <summary>
    /// 获取当前活跃的文件夹
    /// </summary>
    ClipFolder? GetActiveClipFolder();

    /// <summary>
    /// 创建剪贴文件夹
    /// </summary>
    void CreateClipFolder(ClipFolder folder);

    /// <summary>
    /// 更新剪贴文件夹
    /// </summary>
    void UpdateClipFolder(ClipFolder folder);

    /// <summary>
    /// 删除剪贴文件夹（会重排索引）
    /// </summary>
    void DeleteClipFolder(string folderId);

    /// <summary>
    /// 设置当前活跃的文件夹
    /// </summary>
    void SetActiveClipFolder(string folderId);

    /// <summary>
    /// 确保足够数量的文件夹存在
    /// </summary>
    void EnsureClipFoldersExist(int count, int maxItemsPerFolder = 10);

    /// <summary>
    /// 获取指定文件夹的剪贴项
    /// </summary>
    IEnumerable<ClipItem> GetClipsByFolder(string folderId, int limit = 10);

    /// <summary>
    /// 清理指定文件夹的旧记录（保留最新的 maxCount 条）
    /// </summary>
    void CleanupOldClipsInFolder(string folderId, int maxCount);

    /// <summary>
    /// 将剪贴项移到当前活跃文件夹的顶部（去重后重排）
    /// </summary>
    void MoveClipToActiveFolder(string clipId);

    #endregion

    #region 代码片段文件夹

    /// <summary>
    /// 获取所有文件夹（按索引排序）
    /// </summary>
    IEnumerable<SnippetFolder> GetFolders();

    /// <summary>
    /// 获取文件夹及其代码片段
    /// </summary>
    SnippetFolder? GetFolderWithSnippets(string folderId);

    /// <summary>
    /// 创建文件夹
    /// </summary>
    void CreateFolder(SnippetFolder folder);

    /// <summary>
    /// 更新文件夹
    /// </summary>
    void UpdateFolder(SnippetFolder folder);

    /// <summary>
    /// 删除文件夹（会重排索引）
    /// </summary>
    void DeleteFolder(string folderId);

    /// <summary>
    /// 获取文件夹中的所有代码片段
    /// </summary>
    IEnumerable<SnippetItem> GetSnippets(string folderId);

    /// <summary>
    /// 获取单个代码片段
    /// </summary>
    SnippetItem? GetSnippet(string snippetId);

    /// <summary>
    /// 根据图片文件名查找代码片段
    /// </summary>
    SnippetItem? GetSnippetByImageFileName(string fileName);

    /// <summary>
    /// 搜索所有代码片段
    /// </summary>
    IEnumerable<SnippetItem> SearchSnippets(string keyword);

    /// <summary>
    /// 创建代码片段
    /// </summary>
    void CreateSnippet(SnippetItem snippet);

    /// <summary>
    /// 更新代码片段
    /// </summary>
    void UpdateSnippet(SnippetItem snippet);

    /// <summary>
    /// 删除代码片段
    /// </summary>
    void DeleteSnippet(string snippetId);

    /// <summary>
    /// 重新排序文件夹
    /// </summary>
    void ReorderFolders(IEnumerable<string> folderIds);

    /// <summary>
    /// 重新排序代码片段
    /// </summary>
    void ReorderSnippets(string folderId, IEnumerable<string> snippetIds);

    #endregion

    #region 图片存储

    /// <summary>
    /// 保存图片
    /// </summary>
    /// <param name="imageData">图片数据</param>
    /// <param name="format">图片格式 (png, jpg等)</param>
    /// <returns>相对路径（存储在 LiteDB 中的名称）</returns>
    string SaveImage(byte[] imageData, string format = "png");

    /// <summary>
    /// 自定义图片存储目录（默认为 DataDirectory/Images）
    /// </summary>
    void SetImagesDirectory(string path);

    /// <summary>
    /// 重置图片存储目录为默认路径
    /// </summary>
    void ResetImagesDirectory();

    /// <summary>
    /// 保存缩略图
    /// </summary>
    string SaveThumbnail(byte[] imageData, int width, int height);

    /// <summary>
    /// 加载图片（支持相对路径自动拼接）
    /// </summary>
    byte[]? LoadImage(string path);

    /// <summary>
    /// 删除图片
    /// </summary>
    void DeleteImage(string path);

    /// <summary>
    /// 清理孤立的图片文件
    /// </summary>
    void CleanupOrphanedImages();

    #endregion

    #region 导入导出

    /// <summary>
    /// 导出所有项目到文件
    /// </summary>
    void ExportSnippets(string filePath);

    /// <summary>
    /// 从文件导入项目（不覆盖已有文件夹，跳过已有的代码片段）
    /// </summary>
    void ImportSnippets(string filePath);

    #endregion
}
