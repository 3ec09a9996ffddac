/*
 * Plain records, each written as one JSON file into the shared sync folder and read back by the
 * sync service on other machines. Enum-backed fields are stored as integers, and images go by bare
 * file name. MachineId names the machine that wrote the record, which is how import skips a
 * machine's own files.
 */
namespace Copyra.Services;

/// <summary>
/// Import matches a remote clip to a local one by DataHash, not by Id.
/// </summary>
public class SyncClipItem
{
    public string Id { get; set; } = string.Empty;
    public string DataHash { get; set; } = string.Empty;
    public int PrimaryType { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? TextContent { get; set; }
    public string? RtfContent { get; set; }
    public string? HtmlContent { get; set; }
    public string? ImageFileName { get; set; }
    public List<string>? Urls { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public int UseCount { get; set; }
    public bool IsPinned { get; set; }
    public string? SourceApp { get; set; }
    public bool IsColorCode { get; set; }
    public string? ColorValue { get; set; }
    public string MachineId { get; set; } = string.Empty;
}

public class SyncSnippetFolder
{
    public string Id { get; set; } = string.Empty;
    public int Index { get; set; }
    public bool IsEnabled { get; set; } = true;
    public long CreatedAt { get; set; }
    public string? HotKey { get; set; }
    public long UpdatedAt { get; set; }
    public string Title { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
}

public class SyncSnippetItem
{
    public string Id { get; set; } = string.Empty;
    public string FolderId { get; set; } = string.Empty;
    public int Index { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public int SnippetType { get; set; }
    public string? ImageFileName { get; set; }
    public List<string>? FilePaths { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public int UseCount { get; set; }
    public string? HotKey { get; set; }
    public string MachineId { get; set; } = string.Empty;
}

/// <summary>
/// The sync service writes Type as "clip", "snippet" or "folder" and DeletedAt in Unix seconds. All
/// tombstones share one list file.
/// </summary>
public class SyncTombstone
{
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public long DeletedAt { get; set; }
    public string MachineId { get; set; } = string.Empty;
}
