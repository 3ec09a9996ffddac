using System.ComponentModel;
using System.Text.Json.Serialization;
using Copyra.Services;
using Microsoft.UI.Xaml.Media;

namespace Copyra.Models;

/// <summary>
/// 应用设置，以 camelCase 保存在 settings.json
/// </summary>
public class AppSettings
{
    public bool LaunchAtStartup { get; set; }
    public int FolderCount { get; set; } = 3;           // 3-6
    public int MaxItemsPerFolder { get; set; } = 10;    // 1-20
    public bool ShowTrayIcon { get; set; } = true;
    public bool AutoPaste { get; set; } = true;
    public bool AutoPasteOnNumberKey { get; set; } = true;
    public bool MoveToTopOnSelect { get; set; } = true;
    public bool DeduplicateContent { get; set; } = true;
    public bool OverwriteSameHistory { get; set; } = true;
    public StoreTypeSettings StoreTypes { get; set; } = new();
    public int MaxMenuItemTitleLength { get; set; } = 50;
    public bool ShowNumbersInMenu { get; set; } = true;
    public bool NumbersStartFromZero { get; set; }
    public bool ShowIconsInMenu { get; set; } = true;
    public bool ShowImagePreview { get; set; } = true;
    public bool ShowColorPreview { get; set; } = true;
    public int ThumbnailWidth { get; set; } = 200;
    public int ThumbnailHeight { get; set; } = 200;
    public bool ConfirmBeforeClear { get; set; } = true;
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "zh-CN";
    public HotKeySettings HotKeys { get; set; } = new();
    public int DoubleDigitInputInterval { get; set; } = 500;  // 100-1000 ms
    public List<ExcludedApp> ExcludedApps { get; set; } = [];
    public string CustomDataDirectory { get; set; } = string.Empty;
    public double WindowHeight { get; set; } = 600;
    public SyncSettings Sync { get; set; } = new();
    public UpdateCheckSettings UpdateCheck { get; set; } = new();
}

public class StoreTypeSettings
{
    public bool Image { get; set; } = true;
    public bool Files { get; set; } = true;
    public bool Folders { get; set; } = true;
}

public class HotKeySettings
{
    public HotKeyCombination HistoryMenu { get; set; } = new() { Modifiers = ModifierKeys.Shift | ModifierKeys.Alt, Key = VirtualKey.V };
    public HotKeyCombination SnippetMenu { get; set; } = new() { Modifiers = ModifierKeys.Control | ModifierKeys.Shift, Key = VirtualKey.B };
    public HotKeyCombination? ClearHistory { get; set; }
}

public class SyncSettings
{
    public bool Enabled { get; set; }
    public string SyncFolderPath { get; set; } = string.Empty;
    public bool SyncClipHistory { get; set; } = true;
    public bool SyncSnippets { get; set; } = true;
    public bool SyncImages { get; set; }
    public int SyncIntervalSeconds { get; set; } = 30;  // 10-300
    public string MachineId { get; set; } = string.Empty;
    public bool SkipRemoteImport { get; set; }
}

public class UpdateCheckSettings
{
    public List<string> IgnoredVersions { get; set; } = [];
}

/// <summary>
/// 热键组合；{None, None} 表示未设置（关闭）
/// </summary>
public class HotKeyCombination
{
    public ModifierKeys Modifiers { get; set; }
    public VirtualKey Key { get; set; }

    [JsonIgnore]
    public bool IsConfigured => Key != VirtualKey.None;

    public override string ToString()
    {
        if (!IsConfigured) return Lang.Get("Hotkey_NotSet");
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (Modifiers.HasFlag(ModifierKeys.Win)) parts.Add("Win");
        parts.Add(Key is >= VirtualKey.D0 and <= VirtualKey.D9 ? ((int)Key - (int)VirtualKey.D0).ToString() : Key.ToString());
        return string.Join("+", parts);
    }
}

/// <summary>
/// 热键主键，取值与 Win32 虚拟键码相同（字母和数字）
/// </summary>
public enum VirtualKey
{
    None = 0,
    D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
}

/// <summary>
/// 不记录剪贴板的应用程序
/// </summary>
public class ExcludedApp : INotifyPropertyChanged
{
    public string ProcessName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? IconPath { get; set; }

    private ImageSource? _iconSource;
    [JsonIgnore]
    public ImageSource? IconSource
    {
        get => _iconSource;
        set
        {
            _iconSource = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSource)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// 导出的配置（config.json）
/// </summary>
public class ExportConfig
{
    public string Version { get; set; } = string.Empty;
    public DateTime ExportedAt { get; set; }
    public AppSettings? Settings { get; set; }
    public List<SnippetFolder>? SnippetFolders { get; set; }
}
