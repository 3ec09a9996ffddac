using Copyra.Models;

namespace Copyra.Services;

/// <summary>
/// 粘贴服务接口
/// </summary>
public interface IPasteService
{
    /// <summary>
    /// 将内容写入剪贴板（不粘贴）
    /// </summary>
    /// <param name="item">剪贴板项目</param>
    void CopyToClipboard(ClipItem item);

    /// <summary>
    /// 将纯文本写入剪贴板
    /// </summary>
    /// <param name="text">文本内容</param>
    void CopyTextToClipboard(string text);

    /// <summary>
    /// 将片段内容写入剪贴板
    /// </summary>
    /// <param name="snippet">片段项目</param>
    void CopySnippetToClipboard(SnippetItem snippet);

    /// <summary>
    /// 模拟 Ctrl+V 粘贴
    /// </summary>
    void SimulatePaste();

    /// <summary>
    /// 写入剪贴板并粘贴
    /// </summary>
    /// <param name="item">剪贴板项目</param>
    void CopyAndPaste(ClipItem item);

    /// <summary>
    /// 将片段写入剪贴板并粘贴
    /// </summary>
    /// <param name="snippet">片段项目</param>
    void CopyAndPaste(SnippetItem snippet);

    /// <summary>
    /// 以纯文本方式粘贴
    /// </summary>
    /// <param name="item">剪贴板项目</param>
    void PastePlainText(ClipItem item);

    /// <summary>
    /// 记住当前前台窗口句柄；在弹出快捷窗口前调用
    /// </summary>
    void SavePreviousForegroundWindow();

    /// <summary>
    /// 目标窗口是否只接受纯文本
    /// </summary>
    bool IsTargetTextOnly { get; }
}
