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

/// <summary>
/// 从 ApiEndpoints 的版本信息 JSON（version、downloadUrl、releaseNotes）检查更新；从不抛出异常
/// </summary>
public class UpdateService : IUpdateService
{
    private static readonly TimeSpan AutoCheckInterval = TimeSpan.FromHours(24);

    private readonly ISettingsService _settingsService;
    private readonly HttpClient _httpClient = new();
    private System.Threading.Timer? _autoCheckTimer;

    public UpdateService(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string CurrentVersion { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public event EventHandler<UpdateCheckResult>? UpdateAvailable;

    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        try
        {
            var info = await ApiEndpoints.GetJsonWithFallbackAsync<VersionInfo>(
                _httpClient, ApiEndpoints.GetVersionJsonUrls(), TimeSpan.FromSeconds(10));
            // A missing response or an unparsable version string counts as a failed check, not as
            // "no update".
            if (info == null || !Version.TryParse(info.Version, out var latest))
            {
                return new UpdateCheckResult { ErrorMessage = Lang.Get("Update_CheckFailed") };
            }

            return new UpdateCheckResult
            {
                HasUpdate = latest > Version.Parse(CurrentVersion),
                LatestVersion = info.Version,
                DownloadUrl = info.DownloadUrl,
                ReleaseNotes = info.ReleaseNotes
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new UpdateCheckResult { ErrorMessage = Lang.Get("Update_NetworkError") };
        }
        catch (Exception)
        {
            return new UpdateCheckResult { ErrorMessage = Lang.Get("Update_CheckFailed") };
        }
    }

    /// <summary>
    /// 立即检查一次，之后每 24 小时检查；有未被忽略的新版本时触发 UpdateAvailable
    /// </summary>
    public void StartAutoCheck()
    {
        // Calling this again replaces the schedule, so only one timer is ever running.
        _autoCheckTimer?.Dispose();
        // The callback runs on a thread-pool thread, so UpdateAvailable is raised off the UI
        // thread.
        _autoCheckTimer = new System.Threading.Timer(async _ =>
        {
            var result = await CheckForUpdateAsync();
            // LatestVersion is non-null here because HasUpdate is only true after the version
            // parsed.
            if (result.HasUpdate && !_settingsService.Settings.UpdateCheck.IgnoredVersions.Contains(result.LatestVersion!))
            {
                UpdateAvailable?.Invoke(this, result);
            }
        }, null, TimeSpan.Zero, AutoCheckInterval);
    }

    public void StopAutoCheck()
    {
        _autoCheckTimer?.Dispose();
        _autoCheckTimer = null;
    }

    public void IgnoreVersion(string version)
    {
        var ignored = _settingsService.Settings.UpdateCheck.IgnoredVersions;
        // A version that is already ignored is neither added twice nor saved again.
        if (!ignored.Contains(version))
        {
            ignored.Add(version);
            _settingsService.Save();
        }
    }

    public void ClearIgnoredVersions()
    {
        _settingsService.Settings.UpdateCheck.IgnoredVersions.Clear();
        _settingsService.Save();
    }

    public void Dispose()
    {
        StopAutoCheck();
        _httpClient.Dispose();
    }

    private class VersionInfo
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotes { get; set; }
    }
}
