using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 设置服务接口
/// </summary>
public interface ISettingsService
{
    /// <summary>
    /// 应用设置变更事件，参数为变更类别
    /// </summary>
    event EventHandler<string>? SettingsChanged;

    /// <summary>
    /// 获取当前应用设置
    /// </summary>
    AppSettings Settings { get; }

    /// <summary>
    /// 从文件加载设置
    /// </summary>
    void Load();

    /// <summary>
    /// 保存设置到文件
    /// </summary>
    /// <param name="notify">是否触发 SettingsChanged 事件（默认 true）</param>
    void Save(bool notify = true);

    /// <summary>
    /// 重置为默认设置
    /// </summary>
    void ResetToDefaults();

    /// <summary>
    /// 设置开机自启
    /// </summary>
    /// <param name="enabled">是否启用</param>
    void SetLaunchAtStartup(bool enabled);

    /// <summary>
    /// 获取开机自启状态
    /// </summary>
    bool GetLaunchAtStartup();

    /// <summary>
    /// 添加排除的应用
    /// </summary>
    /// <param name="app">要排除的应用</param>
    void AddExcludedApp(ExcludedApp app);

    /// <summary>
    /// 移除排除的应用
    /// </summary>
    /// <param name="processName">关联的进程名</param>
    void RemoveExcludedApp(string processName);

    /// <summary>
    /// 检查应用是否被排除
    /// </summary>
    /// <param name="processName">进程名</param>
    bool IsAppExcluded(string processName);

    /// <summary>
    /// 获取数据目录路径
    /// </summary>
    string GetDataDirectory();

    /// <summary>
    /// 获取图片目录路径
    /// </summary>
    string GetImagesDirectory();

    /// <summary>
    /// 导出完整配置（调用方传入片段文件夹）
    /// </summary>
    void ExportConfig(string filePath, List<SnippetFolder> snippetFolders);

    /// <summary>
    /// 导入完整配置（返回导入的数据，由外部负责存储到各服务）
    /// </summary>
    ExportConfig? ImportConfig(string filePath);

}
