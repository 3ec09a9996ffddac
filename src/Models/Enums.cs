namespace Copyra.Models;

/// <summary>
/// 修饰键（用于显示，不依赖 WPF）
/// </summary>
[Flags]
public enum ModifierKeys
{
    /// <summary>
    /// Powers of two so combinations can be OR'ed, e.g. Control|Shift = 6.
    /// </summary>
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8
}

/// <summary>
/// 剪贴板数据类型
/// </summary>
public enum ClipDataType
{
    /// <summary>
    /// Members have implicit values from 0 in declaration order, so inserting one mid-list
    /// renumbers those after it.
    /// </summary>
    Text,       // 纯文本
    RichText,   // 富文本 (RTF)
    Html,       // HTML
    Image,      // 图片
    Files,      // 文件列表
    Folder,     // 文件夹
    Url         // URL链接
}

/// <summary>
/// 代码片段类型
/// </summary>
public enum SnippetType
{
    /// <summary>
    /// Explicit values fix each type's stored number, so reordering members would not change saved
    /// snippets.
    /// </summary>
    Text = 0,       // 文本
    Image = 1,      // 图片
    File = 2,       // 单个文件
    Folder = 3      // 文件夹
}

/// <summary>
/// 激活错误类型
/// </summary>
public enum ActivationError
{
    None,
    InvalidKey,
    KeyExpired,
    MaxMachinesReached,
    KeyRevoked,
    NetworkError,
    ServerError
}

/// <summary>
/// 搜索结果类型
/// </summary>
public enum SearchResultType
{
    Clip,
    Snippet
}

/// <summary>
/// 授权状态
/// </summary>
public enum LicenseStatus
{
    Trial,          // 在试用期内
    TrialExpired,   // 试用已过期
    Licensed,       // 已激活（离线可用）
    NeedOnlineCheck, // 需要联网重新校验
    Revoked         // 授权被撤销
}
