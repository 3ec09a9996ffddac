using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 快捷键类型
/// </summary>
public enum HotKeyType
{
    /// <summary>
    /// 打开主菜单
    /// </summary>
    MainMenu,

    /// <summary>
    /// 打开历史记录
    /// </summary>
    HistoryMenu,

    /// <summary>
    /// 打开代码片段
    /// </summary>
    SnippetMenu,

    /// <summary>
    /// 清除历史记录
    /// </summary>
    ClearHistory,

    /// <summary>
    /// 复制指定临时文件夹
    /// </summary>
    SnippetFolder
}

/// <summary>
/// 全局快捷键服务
/// </summary>
public interface IHotKeyService : IDisposable
{
    /// <summary>
    /// 快捷键被触发时的事件
    /// </summary>
    event EventHandler<HotKeyEventArgs>? HotKeyPressed;

    /// <summary>
    /// 初始化服务（设置窗口句柄）
    /// </summary>
    void Initialize(nint windowHandle);

    /// <summary>
    /// 注册默认快捷键
    /// </summary>
    void SetupDefaultHotKeys();

    /// <summary>
    /// 注册快捷键
    /// </summary>
    bool RegisterHotKey(HotKeyType type, HotKeyCombination combination);

    /// <summary>
    /// 注册文件夹快捷键
    /// </summary>
    bool RegisterFolderHotKey(string folderId, HotKeyCombination combination);

    /// <summary>
    /// 取消注册快捷键
    /// </summary>
    void UnregisterHotKey(HotKeyType type);

    /// <summary>
    /// 取消注册文件夹快捷键
    /// </summary>
    void UnregisterFolderHotKey(string folderId);

    /// <summary>
    /// 更新快捷键
    /// </summary>
    bool UpdateHotKey(HotKeyType type, HotKeyCombination combination);

    /// <summary>
    /// 获取当前快捷键
    /// </summary>
    HotKeyCombination GetHotKey(HotKeyType type);

    /// <summary>
    /// 处理窗口消息（用于拦截 WM_HOTKEY）
    /// </summary>
    bool ProcessMessage(uint msg, nint wParam, nint lParam);
}
