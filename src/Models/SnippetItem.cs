/*
 * Snippet model stored in LiteDB, holding either text content or image, file or folder paths
 * chosen by SnippetType. The BsonIgnore properties are computed on each read and never stored.
 * Preview builds a short label per type, the Is* flags test SnippetType, and IsColorCode checks
 * trimmed text against IsColorString. ColorValue exposes that trimmed string only when it is a
 * color.
 */
using System.IO;
using System.Text.RegularExpressions;
using LiteDB;
using Copyra.Services;

namespace Copyra.Models;

/// <summary>
/// 代码片段，存储在 SnippetFolder 中
/// </summary>
public class SnippetItem
{
    [BsonId]
    public ObjectId Id { get; set; } = ObjectId.NewObjectId();

    /// <summary>
    /// Starts as ObjectId.Empty until the snippet is given a folder.
    /// </summary>
    public ObjectId FolderId { get; set; } = ObjectId.Empty;
    public int Index { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string Title { get; set; } = Lang.Get("Snippet_UntitledSnippet");
    public string Content { get; set; } = string.Empty;
    public SnippetType SnippetType { get; set; }
    public string? ImagePath { get; set; }
    public string? ThumbnailPath { get; set; }
    public List<string>? FilePaths { get; set; }
    public long CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long UpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public int UseCount { get; set; }
    public string? HotKey { get; set; }

    [BsonIgnore]
    public string Preview
    {
        get
        {
            if (SnippetType == SnippetType.Image)
            {
                return Lang.Get("Snippet_ImagePreview");
            }
            if (SnippetType == SnippetType.File)
            {
                // File and folder previews show the file name for one path and a count text for
                // several. A null or empty list gives a generic label instead.
                if (FilePaths == null || FilePaths.Count == 0)
                {
                    return Lang.Get("Snippet_FilePreview");
                }
                return FilePaths.Count == 1
                    ? Path.GetFileName(FilePaths[0])
                    : Lang.Format("Snippet_FilesCount", FilePaths.Count);
            }
            if (SnippetType == SnippetType.Folder)
            {
                if (FilePaths == null || FilePaths.Count == 0)
                {
                    return Lang.Get("Snippet_FolderPreview");
                }
                return FilePaths.Count == 1
                    ? Path.GetFileName(FilePaths[0])
                    : Lang.Format("Snippet_FoldersCount", FilePaths.Count);
            }
            if (string.IsNullOrEmpty(Content))
            {
                return string.Empty;
            }
            // Only "\n" becomes a space, so the "\r" of a CRLF stays. Text over 50 characters is
            // cut to 47 plus "...", 50 in total.
            var preview = Content.Replace("\n", " ");
            return preview.Length > 50 ? preview[..47] + "..." : preview;
        }
    }

    [BsonIgnore]
    public bool IsImage => SnippetType == SnippetType.Image;

    [BsonIgnore]
    public bool IsText => SnippetType == SnippetType.Text;

    [BsonIgnore]
    public bool IsFile => SnippetType == SnippetType.File;

    [BsonIgnore]
    public bool IsFolder => SnippetType == SnippetType.Folder;

    /// <summary>
    /// Content is trimmed before matching, so " #fff " counts as a color and ColorValue returns
    /// "#fff".
    /// </summary>
    [BsonIgnore]
    public bool IsColorCode => IsText && !string.IsNullOrWhiteSpace(Content) && IsColorString(Content.Trim());

    [BsonIgnore]
    public string? ColorValue => IsColorCode ? Content.Trim() : null;

    internal static bool IsColorString(string s)
    {
        // Both patterns are anchored. Hex must have exactly 3, 6 or 8 digits, and the rgb form
        // ignores case. The rgb pattern checks only 1–3 digits per component, not the 0–255 range.
        return Regex.IsMatch(s, @"^#([A-Fa-f0-9]{8}|[A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$") ||
               Regex.IsMatch(s, @"^rgba?\(\s*\d{1,3}\s*,\s*\d{1,3}\s*,\s*\d{1,3}\s*(,\s*[\d.]+\s*)?\)$", RegexOptions.IgnoreCase);
    }
}
