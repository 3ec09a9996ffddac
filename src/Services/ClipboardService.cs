using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Copyra.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Copyra.Services;

/// <summary>
/// 剪贴板监听服务：系统剪贴板变化时读出内容，按设置去重、存储、清理并导出到同步
/// </summary>
public class ClipboardService : IClipboardService
{
    private readonly IDataService _dataService;
    private readonly ISettingsService _settingsService;
    private readonly ISyncService _syncService;
    private int _ownWrites;

    public event EventHandler<ClipItem>? ClipboardChanged;

    public bool IsMonitoring { get; private set; }

    public ClipboardService(IDataService dataService, ISettingsService settingsService, ISyncService syncService)
    {
        _dataService = dataService;
        _settingsService = settingsService;
        _syncService = syncService;
    }

    public void StartMonitoring()
    {
        if (IsMonitoring) return;
        Clipboard.ContentChanged += OnContentChanged;
        IsMonitoring = true;
    }

    public void StopMonitoring()
    {
        if (!IsMonitoring) return;
        Clipboard.ContentChanged -= OnContentChanged;
        IsMonitoring = false;
    }

    /// <summary>
    /// 本程序写剪贴板后调用：下一次变化是自己写入的，不记录
    /// </summary>
    public void IncrementChangeCount() => Interlocked.Increment(ref _ownWrites);

    private async void OnContentChanged(object? sender, object e)
    {
        if (_ownWrites > 0)
        {
            Interlocked.Decrement(ref _ownWrites);
            return;
        }

        try
        {
            var (app, appPath) = GetSourceApp();
            var view = Clipboard.GetContent();
            string? text = null, rtf = null, html = null;
            byte[]? png = null;
            List<string>? paths = null;
            var allFolders = false;

            // 文件优先，其次文本（含 RTF/HTML），只有图片时才按图片记录
            if (view.Contains(StandardDataFormats.StorageItems))
            {
                var items = await view.GetStorageItemsAsync();
                paths = items.Select(i => i.Path).ToList();
                allFolders = items.All(i => i.IsOfType(StorageItemTypes.Folder));
            }
            else if (view.Contains(StandardDataFormats.Text))
            {
                text = await view.GetTextAsync();
                if (view.Contains(StandardDataFormats.Rtf)) rtf = await view.GetRtfAsync();
                if (view.Contains(StandardDataFormats.Html)) html = await view.GetHtmlFormatAsync();
            }
            else if (view.Contains(StandardDataFormats.Bitmap))
            {
                png = await ReadBitmapAsPngAsync(view);
            }

            var item = BuildClip(text, rtf, html, png, paths, allFolders);
            if (item == null) return;
            item.SourceApp = app;
            item.SourceAppPath = appPath;
            AddClip(item, png);
        }
        catch (Exception ex)
        {
            DebugLog.Log($"[Clipboard] 读取剪贴板失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 由读出的内容生成条目；内容为空或该类型不存储（StoreTypes）时返回 null
    /// </summary>
    public ClipItem? BuildClip(string? text, string? rtf, string? html, byte[]? png, IReadOnlyList<string>? paths, bool allFolders)
    {
        var settings = _settingsService.Settings;
        if (paths is { Count: > 0 })
        {
            if (allFolders ? !settings.StoreTypes.Folders : !settings.StoreTypes.Files) return null;
            var joined = string.Join(Environment.NewLine, paths);
            return new ClipItem
            {
                PrimaryType = allFolders ? ClipDataType.Folder : ClipDataType.Files,
                TextContent = joined,
                Title = Lang.Format(allFolders ? "Clip_FolderDesc" : "Clip_FilesDesc", paths.Count),
                DataHash = Hash(Encoding.UTF8.GetBytes(joined))
            };
        }

        if (!string.IsNullOrEmpty(text))
        {
            var trimmed = text.Trim();
            var isUrl = Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !trimmed.Any(char.IsWhiteSpace);
            var title = trimmed.Replace("\r\n", " ").Replace("\n", " ");
            var isColor = SnippetItem.IsColorString(trimmed);
            return new ClipItem
            {
                PrimaryType = isUrl ? ClipDataType.Url
                    : !string.IsNullOrEmpty(rtf) ? ClipDataType.RichText
                    : !string.IsNullOrEmpty(html) ? ClipDataType.Html
                    : ClipDataType.Text,
                TextContent = text,
                RtfContent = rtf,
                HtmlContent = html,
                Urls = isUrl ? [trimmed] : null,
                Title = title.Length > settings.MaxMenuItemTitleLength ? title[..settings.MaxMenuItemTitleLength] : title,
                IsColorCode = isColor,
                ColorValue = isColor ? trimmed : null,
                DataHash = Hash(Encoding.UTF8.GetBytes(text))
            };
        }

        if (png is { Length: > 0 })
        {
            if (!settings.StoreTypes.Image) return null;
            return new ClipItem
            {
                PrimaryType = ClipDataType.Image,
                Title = Lang.Get("Type_Image"),
                DataHash = Hash(png)
            };
        }
        return null;
    }

    /// <summary>
    /// 记录一条新条目：排除的应用不记录；去重时相同内容只更新已有条目的时间（或忽略）；
    /// 图片在确认存储后才写文件；存储后按文件夹容量清理、导出到同步并通知
    /// </summary>
    public void AddClip(ClipItem item, byte[]? png = null)
    {
        var settings = _settingsService.Settings;
        if (!string.IsNullOrEmpty(item.SourceApp) && _settingsService.IsAppExcluded(item.SourceApp)) return;

        if (settings.DeduplicateContent && _dataService.GetClipByHash(item.DataHash) is { } existing)
        {
            if (!settings.OverwriteSameHistory) return;
            existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _dataService.UpdateClip(existing);
            _syncService.ExportClip(existing);
            ClipboardChanged?.Invoke(this, existing);
            return;
        }

        if (item.PrimaryType == ClipDataType.Image && png != null)
        {
            item.ImagePath = _dataService.SaveImage(png);
            item.ThumbnailPath = _dataService.SaveThumbnail(png, settings.ThumbnailWidth, settings.ThumbnailHeight);
        }

        _dataService.SaveClip(item);
        _dataService.CleanupOldClips(settings.FolderCount * settings.MaxItemsPerFolder);
        _syncService.ExportClip(item);
        ClipboardChanged?.Invoke(this, item);
    }

    public IEnumerable<ClipItem> GetHistory(int limit = 0) => _dataService.GetClips(limit);

    public IEnumerable<ClipItem> SearchHistory(string keyword) => _dataService.SearchClips(keyword);

    public void DeleteClip(string id)
    {
        var item = _dataService.GetClipById(id);
        _dataService.DeleteClip(id);
        // 告诉同步，否则来自其他机器的条目下次同步会回来
        _syncService.NotifyClipDeleted(id);
        if (!string.IsNullOrEmpty(item?.ImagePath)) _dataService.DeleteImage(item.ImagePath);
        if (!string.IsNullOrEmpty(item?.ThumbnailPath)) _dataService.DeleteImage(item.ThumbnailPath);
    }

    public void ClearHistory()
    {
        _dataService.ClearClips();
        _dataService.CleanupOrphanedImages();
    }

    public void CopyToClipboard(ClipItem item) => App.GetService<IPasteService>().CopyToClipboard(item);

    /// <summary>
    /// 内容哈希：只取内容本身，各机器相同（同步按它合并）
    /// </summary>
    private static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static async Task<byte[]> ReadBitmapAsPngAsync(DataPackageView view)
    {
        var reference = await view.GetBitmapAsync();
        using var input = await reference.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(input);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        output.Seek(0);
        using var ms = new MemoryStream();
        await output.AsStreamForRead().CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// 剪贴板所有者的进程（没有所有者时取前台窗口）
    /// </summary>
    private static (string? Name, string? Path) GetSourceApp()
    {
        try
        {
            var hwnd = GetClipboardOwner();
            if (hwnd == 0) hwnd = GetForegroundWindow();
            GetWindowThreadProcessId(hwnd, out var pid);
            using var process = Process.GetProcessById((int)pid);
            string? path = null;
            try { path = process.MainModule?.FileName; } catch { }
            return (process.ProcessName, path);
        }
        catch
        {
            return (null, null);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
}
