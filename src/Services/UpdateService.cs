namespace Copyra.Services;

/// <summary>
/// 更新检查结果；ErrorMessage 为 null 表示检查成功
/// </summary>
public class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
    public string? ErrorMessage { get; set; }
}
