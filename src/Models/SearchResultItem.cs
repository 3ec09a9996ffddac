/*
 * Flattens clipboard clips and snippets into one search-result shape for a shared result list.
 * FromClip and FromSnippet each pick an icon glyph by content type and copy the display fields.
 * Each also keeps a reference to its source object in ClipItem or SnippetItem, so exactly one of
 * those is set and ResultType says which. UpdatedAt is carried over for ordering results.
 */
using Copyra.Services;

namespace Copyra.Models;

/// <summary>
/// 统一的搜索结果项
/// </summary>
public class SearchResultItem
{
    public string Id { get; set; } = string.Empty;
    public SearchResultType ResultType { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
    public string Icon { get; set; } = "\uE8C8"; // Segoe Fluent Icons 剪贴板图标
    public string? ImagePath { get; set; }
    public bool IsColorCode { get; set; }
    public string? ColorValue { get; set; }

    // 排序和导航信息
    public long UpdatedAt { get; set; }
    /// <summary>
    /// Holds the source clip for navigation; it stays null for snippet results, just as SnippetItem
    /// stays null for clip results.
    /// </summary>
    public ClipItem? ClipItem { get; set; }
    public SnippetItem? SnippetItem { get; set; }

    /// <summary>
    /// 从剪贴板项创建
    /// </summary>
    public static SearchResultItem FromClip(ClipItem clip)
    {
        // Text, RichText, Html and any unlisted type share the default clipboard glyph.
        var icon = clip.PrimaryType switch
        {
            ClipDataType.Text => "\uE8C8",
            ClipDataType.RichText => "\uE8C8",
            ClipDataType.Html => "\uE8C8",
            ClipDataType.Image => "\uE91B",
            ClipDataType.Files => "\uE8A5",
            ClipDataType.Folder => "\uE8B7",
            ClipDataType.Url => "\uE71B",
            _ => "\uE8C8"
        };

        var preview = clip.TextContent ?? "";
        // Clip previews are cut to their first 500 characters; snippet previews are copied whole.
        if (preview.Length > 500)
        {
            preview = preview[..500];
        }

        // ImagePath prefers the thumbnail and falls back to the full image path when no thumbnail
        // is set.
        return new SearchResultItem
        {
            ResultType = SearchResultType.Clip,
            Id = clip.Id.ToString(),
            Title = GenerateClipTitle(clip),
            Preview = preview,
            Icon = icon,
            ImagePath = clip.ThumbnailPath ?? clip.ImagePath,
            IsColorCode = clip.IsColorCode,
            ColorValue = clip.ColorValue,
            UpdatedAt = clip.UpdatedAt,
            ClipItem = clip
        };
    }

    private static string GenerateClipTitle(ClipItem clip)
    {
        // Text is preferred for the title. Text longer than 100 characters keeps 97 plus "...",
        // 100 in total. Line breaks then become spaces, "\r\n" first so a CRLF gives one space
        // rather than two; a lone "\r" is kept.
        if (!string.IsNullOrEmpty(clip.TextContent))
        {
            var text = clip.TextContent.Length > 100
                ? clip.TextContent[..97] + "..."
                : clip.TextContent;
            return text.Replace("\r\n", " ").Replace("\n", " ");
        }
        // A clip without text uses its Title, then the fixed label below.
        if (!string.IsNullOrEmpty(clip.Title))
        {
            return clip.Title;
        }
        return "剪贴板项";
    }

    /// <summary>
    /// 从代码片段创建
    /// </summary>
    public static SearchResultItem FromSnippet(SnippetItem snippet)
    {
        var icon = snippet.SnippetType switch
        {
            SnippetType.Text => "\uE8F1",      // 文本 - 文档图标
            SnippetType.Image => "\uE91B",     // 图片 - 图片图标
            SnippetType.File => "\uE8A5",      // 文件 - 文件图标
            SnippetType.Folder => "\uE8B7",    // 文件夹 - 文件夹图标
            _ => "\uE8F1"
        };

        // The snippet's Title is used as-is, and a null Content becomes an empty preview.
        return new SearchResultItem
        {
            ResultType = SearchResultType.Snippet,
            Id = snippet.Id.ToString(),
            Title = snippet.Title,
            Preview = snippet.Content ?? "",
            Icon = icon,
            ImagePath = snippet.ThumbnailPath ?? snippet.ImagePath,
            IsColorCode = snippet.IsColorCode,
            ColorValue = snippet.ColorValue,
            UpdatedAt = snippet.UpdatedAt,
            SnippetItem = snippet
        };
    }
}
