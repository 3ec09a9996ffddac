/*
 * Turns an executable's associated icon into a XAML image and keeps one result per path in a
 * process-wide dictionary, so later calls skip extraction. A missing icon or any failure is stored
 * as null, so that path is not retried.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Copyra.Services;

/// <summary>
/// 简单的进程图标缓存：首次从"可执行文件路径"提取图标并缓存
/// 避免每次进入页面重复提取，显著降低 CPU/IO 抖动
/// </summary>
public static class AppIconCache
{
    private static readonly ConcurrentDictionary<string, ImageSource?> _cache = new();

    public static async Task<ImageSource?> GetIconAsync(string exePath)
    {
        // Checked before the cache, so a deleted file returns null even if its image was cached.
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            return null;
        }

        // A stored null counts as a hit here.
        if (_cache.TryGetValue(exePath, out var cached))
        {
            return cached;
        }

        try
        {
            using var iconOriginal = Icon.ExtractAssociatedIcon(exePath);
            if (iconOriginal is null)
            {
                _cache[exePath] = null;
                return null;
            }

            using var bmp = iconOriginal.ToBitmap();
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // Rewind after writing, or the image would read from the stream's end.
            ms.Position = 0;

            var image = new BitmapImage();
            await image.SetSourceAsync(ms.AsRandomAccessStream());
            _cache[exePath] = image;
            return image;
        }
        catch
        {
            _cache[exePath] = null;
            return null;
        }
    }
}
