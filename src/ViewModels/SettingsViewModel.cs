/*
 * Backs the settings page. LoadSettings copies the settings service's shared Settings object,
 * data-service statistics and sync state into observable properties. Each generated
 * property-changed handler clamps its value and writes the whole set back through SaveSettings.
 * The _isLoading flag is raised while properties are filled in bulk, so those writes and the
 * theme, language, data-directory and sync side effects are suppressed until loading ends.
 * Commands open WinUI dialogs and pickers for hotkeys, excluded apps, data directory, clearing,
 * sync and config import/export, then call the services and reload or refresh the affected
 * properties.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Copyra.Models;
using Copyra.Services;
using LiteDB;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;
using WinVirtualKey = Windows.System.VirtualKey;

namespace Copyra.ViewModels;

/// <summary>
/// 配置页面 ViewModel
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IHotKeyService _hotKeyService;
    private readonly IDataService _dataService;
    /// <summary>
    /// Resolved from the app's service provider only when a sync command or sync handler first
    /// reads Value, not when the view model is built.
    /// </summary>
    private readonly Lazy<ISyncService> _syncService = new(App.GetService<ISyncService>);
    /// <summary>
    /// True while LoadSettings or RefreshThemeDisplayNames set properties in bulk. SaveSettings and
    /// the theme, language, data-directory and sync handlers return early while it is set.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Index order links ThemeDisplayNames, SelectedThemeIndex and the stored theme code: index 1
    /// maps to "light" in both directions.
    /// </summary>
    private static readonly string[] ThemeCodes = { "system", "light", "dark" };
    /// <summary>
    /// Maps each theme code to the localisation key of its display name, used to build
    /// ThemeDisplayNames and later to refresh it.
    /// </summary>
    private static readonly Dictionary<string, string> ThemeLangKeys = new()
    {
        ["system"] = "Theme_System",
        ["light"] = "Theme_Light",
        ["dark"] = "Theme_Dark"
    };

    /// <summary>
    /// Same index contract as ThemeCodes, here for LanguageDisplayNames and SelectedLanguageIndex.
    /// </summary>
    private static readonly string[] LanguageCodes = { "zh-CN", "zh-TW", "en-US" };

    [ObservableProperty]
    private bool _launchAtStartup;

    [ObservableProperty]
    private int _folderCount;

    [ObservableProperty]
    private int _maxItemsPerFolder;

    [ObservableProperty]
    private bool _showTrayIcon;

    [ObservableProperty]
    private bool _autoPaste;

    [ObservableProperty]
    private bool _autoPasteOnNumberKey;

    [ObservableProperty]
    private bool _moveToTopOnSelect;

    [ObservableProperty]
    private bool _deduplicateContent;

    [ObservableProperty]
    private bool _overwriteSameHistory;

    [ObservableProperty]
    private bool _storeImage;

    [ObservableProperty]
    private bool _storeFiles;

    [ObservableProperty]
    private bool _storeFolders;

    [ObservableProperty]
    private int _maxMenuItemTitleLength;

    [ObservableProperty]
    private bool _showNumbersInMenu;

    [ObservableProperty]
    private bool _numbersStartFromZero;

    [ObservableProperty]
    private bool _showIconsInMenu;

    [ObservableProperty]
    private bool _showImagePreview;

    [ObservableProperty]
    private bool _showColorPreview;

    [ObservableProperty]
    private int _thumbnailWidth;

    [ObservableProperty]
    private int _thumbnailHeight;

    [ObservableProperty]
    private bool _confirmBeforeClear;

    /// <summary>
    /// Stored theme code. The combo box works through SelectedThemeIndex, whose handler turns the
    /// index into this code.
    /// </summary>
    [ObservableProperty]
    private string _theme = "system";

    /// <summary>
    /// Built once from the language active when the view model is created; RefreshThemeDisplayNames
    /// rewrites its entries in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _themeDisplayNames = new(ThemeCodes.Select(c => Lang.Get(ThemeLangKeys[c])));

    [ObservableProperty]
    private int _selectedThemeIndex;

    [ObservableProperty]
    private string _language = "zh-CN";

    [ObservableProperty]
    private ObservableCollection<string> _languageDisplayNames = new(LanguageCodes.Select(c => Lang.LanguageDisplayNames[c]));

    [ObservableProperty]
    private int _selectedLanguageIndex;

    /// <summary>
    /// Display text only, from HotKeyCombination.ToString(). The combination itself is read from
    /// and written to the settings object by the hotkey commands.
    /// </summary>
    [ObservableProperty]
    private string _historyMenuHotKey = string.Empty;

    [ObservableProperty]
    private string _snippetMenuHotKey = string.Empty;

    [ObservableProperty]
    private int _doubleDigitInputInterval;

    [ObservableProperty]
    private ObservableCollection<ExcludedApp> _excludedApps = new();

    [ObservableProperty]
    private string _dataDirectory = string.Empty;

    /// <summary>
    /// Only the saved preference, applied after a restart, unlike DataDirectory, which is the
    /// directory the running data service uses.
    /// </summary>
    [ObservableProperty]
    private string _customDataDirectory = string.Empty;

    [ObservableProperty]
    private int _historyCount;

    [ObservableProperty]
    private string _databaseSize = string.Empty;

    [ObservableProperty]
    private bool _syncEnabled;

    [ObservableProperty]
    private string _syncFolderPath = string.Empty;

    [ObservableProperty]
    private bool _syncClipHistory;

    [ObservableProperty]
    private bool _syncSnippets;

    [ObservableProperty]
    private bool _syncImages;

    [ObservableProperty]
    private int _syncIntervalSeconds;

    /// <summary>
    /// Text produced by UpdateSyncStatus, or set directly while a manual sync runs.
    /// </summary>
    [ObservableProperty]
    private string _syncStatus = string.Empty;

    public SettingsViewModel(
        ISettingsService settingsService,
        IHotKeyService hotKeyService,
        IDataService dataService)
    {
        _settingsService = settingsService;
        _hotKeyService = hotKeyService;
        _dataService = dataService;
    }

    /// <summary>
    /// Loads the properties after the base initialisation so the page shows the stored values.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        LoadSettings();
    }

    private void LoadSettings()
    {
        // Every property set below raises its changed handler. The flag makes SaveSettings a
        // no-op, so a half-filled view model is never written back.
        _isLoading = true;
        try
        {
            var settings = _settingsService.Settings;
            // Read from the service rather than from the settings object. Its handler is not
            // guarded by the flag, so a value that differs from the current one is passed back to
            // SetLaunchAtStartup.
            LaunchAtStartup = _settingsService.GetLaunchAtStartup();
            // Clamping handlers still run during loading. A stored FolderCount of 8 sets
            // FolderCount to 6, but the nested save is skipped, so the clamped value is written
            // only on a later save.
            FolderCount = settings.FolderCount;
            MaxItemsPerFolder = settings.MaxItemsPerFolder;
            ShowTrayIcon = settings.ShowTrayIcon;
            AutoPaste = settings.AutoPaste;
            AutoPasteOnNumberKey = settings.AutoPasteOnNumberKey;
            MoveToTopOnSelect = settings.MoveToTopOnSelect;
            DeduplicateContent = settings.DeduplicateContent;
            OverwriteSameHistory = settings.OverwriteSameHistory;
            StoreImage = settings.StoreTypes.Image;
            StoreFiles = settings.StoreTypes.Files;
            StoreFolders = settings.StoreTypes.Folders;
            MaxMenuItemTitleLength = settings.MaxMenuItemTitleLength;
            ShowNumbersInMenu = settings.ShowNumbersInMenu;
            NumbersStartFromZero = settings.NumbersStartFromZero;
            ShowIconsInMenu = settings.ShowIconsInMenu;
            ShowImagePreview = settings.ShowImagePreview;
            ShowColorPreview = settings.ShowColorPreview;
            ThumbnailWidth = settings.ThumbnailWidth;
            ThumbnailHeight = settings.ThumbnailHeight;
            ConfirmBeforeClear = settings.ConfirmBeforeClear;
            Theme = settings.Theme;
            // An unknown stored code such as "blue" selects index 0 ("system") in the combo box,
            // while Theme keeps the stored text.
            var themeIdx = Array.IndexOf(ThemeCodes, settings.Theme);
            SelectedThemeIndex = themeIdx >= 0 ? themeIdx : 0;
            Language = settings.Language;
            var langIdx = Array.IndexOf(LanguageCodes, settings.Language);
            SelectedLanguageIndex = langIdx >= 0 ? langIdx : 0;
            HistoryMenuHotKey = settings.HotKeys.HistoryMenu.ToString();
            SnippetMenuHotKey = settings.HotKeys.SnippetMenu.ToString();
            DoubleDigitInputInterval = settings.DoubleDigitInputInterval;
            // Cleared first because LoadSettings runs again after reset and import; without this
            // the list would gain duplicates.
            ExcludedApps.Clear();
            foreach (var app in settings.ExcludedApps)
            {
                // Started without awaiting, so the entry is added at once and its IconSource is
                // filled in when the icon arrives.
                _ = LoadAppIconAsync(app);
                ExcludedApps.Add(app);
            }
            DataDirectory = _dataService.DataDirectory;
            CustomDataDirectory = settings.CustomDataDirectory;
            // These statistics come from the data service, not the settings object, so they
            // reflect the live database.
            HistoryCount = _dataService.GetClipCount();
            UpdateDatabaseSize();
            SyncEnabled = settings.Sync.Enabled;
            SyncFolderPath = settings.Sync.SyncFolderPath;
            SyncClipHistory = settings.Sync.SyncClipHistory;
            SyncSnippets = settings.Sync.SyncSnippets;
            SyncImages = settings.Sync.SyncImages;
            SyncIntervalSeconds = settings.Sync.SyncIntervalSeconds;
            // Runs after the sync properties are set because it reads SyncEnabled and
            // SyncFolderPath.
            UpdateSyncStatus();
        }
        finally
        {
            // Reset in finally so a throwing getter cannot leave saving disabled for the rest of
            // the session.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Copies every editable property back into the shared settings object in place, then saves
    /// with notify: true. Startup launch, hotkeys and excluded apps are not copied here; each goes
    /// through its own service call.
    /// </summary>
    private void SaveSettings()
    {
        if (_isLoading)
        {
            return;
        }

        var settings = _settingsService.Settings;
        settings.FolderCount = FolderCount;
        settings.MaxItemsPerFolder = MaxItemsPerFolder;
        settings.ShowTrayIcon = ShowTrayIcon;
        settings.AutoPaste = AutoPaste;
        settings.AutoPasteOnNumberKey = AutoPasteOnNumberKey;
        settings.MoveToTopOnSelect = MoveToTopOnSelect;
        settings.DeduplicateContent = DeduplicateContent;
        settings.OverwriteSameHistory = OverwriteSameHistory;
        settings.StoreTypes.Image = StoreImage;
        settings.StoreTypes.Files = StoreFiles;
        settings.StoreTypes.Folders = StoreFolders;
        settings.MaxMenuItemTitleLength = MaxMenuItemTitleLength;
        settings.ShowNumbersInMenu = ShowNumbersInMenu;
        settings.NumbersStartFromZero = NumbersStartFromZero;
        settings.ShowIconsInMenu = ShowIconsInMenu;
        settings.ShowImagePreview = ShowImagePreview;
        settings.ShowColorPreview = ShowColorPreview;
        settings.ThumbnailWidth = ThumbnailWidth;
        settings.ThumbnailHeight = ThumbnailHeight;
        settings.ConfirmBeforeClear = ConfirmBeforeClear;
        settings.Theme = Theme;
        settings.Language = Language;
        settings.DoubleDigitInputInterval = DoubleDigitInputInterval;
        settings.CustomDataDirectory = CustomDataDirectory;
        settings.Sync.Enabled = SyncEnabled;
        settings.Sync.SyncFolderPath = SyncFolderPath;
        settings.Sync.SyncClipHistory = SyncClipHistory;
        settings.Sync.SyncSnippets = SyncSnippets;
        settings.Sync.SyncImages = SyncImages;
        settings.Sync.SyncIntervalSeconds = SyncIntervalSeconds;

        _settingsService.Save(notify: true);
    }

    private void UpdateDatabaseSize()
    {
        try
        {
            // The size is read from the data service's directory, where the database lives. A
            // missing file shows 0 KB; an I/O error shows a localised unknown text.
            var dataDir = _dataService.DataDirectory;
            var dbPath = System.IO.Path.Combine(dataDir, "copyra.db");
            if (System.IO.File.Exists(dbPath))
            {
                var info = new System.IO.FileInfo(dbPath);
                DatabaseSize = FormatFileSize(info.Length);
            }
            else
            {
                DatabaseSize = "0 KB";
            }
        }
        catch
        {
            DatabaseSize = Lang.Get("SettingsDlg_DatabaseSizeUnknown");
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the largest suffix is reached, then prints
    /// up to two decimals without trailing zeros. For example, 1536 gives "1.5 KB", 5242880 gives
    /// "5 MB", and 2 TiB stays at "2048 GB".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB" };
        int suffixIndex = 0;
        double size = bytes;
        // Bounding suffixIndex keeps the suffix lookup inside the array for any size.
        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }
        return $"{size:0.##} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// 开启同步时询问是否同步图片（默认 No）
    /// </summary>
    private async Task PromptImageSyncAsync()
    {
        // Close is the default button, so pressing Enter or dismissing the dialog leaves image
        // sync off; only the primary button turns it on.
        var dialog = new ContentDialog
        {
            Title = Lang.Get("Sync_ImagesPromptTitle"),
            Content = new TextBlock
            {
                Text = Lang.Get("Sync_ImagesPromptBody"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400
            },
            PrimaryButtonText = Lang.Get("Sync_ImagesPromptEnable"),
            CloseButtonText = Lang.Get("Sync_ImagesPromptSkip"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            SyncImages = true;
            SaveSettings();
        }
    }

    [RelayCommand]
    private async Task SyncNow()
    {
        // Set before the await so progress is visible. The status is recomputed from LastSyncTime
        // once the sync returns.
        SyncStatus = Lang.Get("Sync_Syncing");
        await _syncService.Value.SyncNowAsync(true);
        UpdateSyncStatus();
    }

    [RelayCommand]
    private void DetectOneDrivePath()
    {
        // A null or empty result leaves the current path untouched.
        var path = _syncService.Value.DetectOneDrivePath();
        if (!string.IsNullOrEmpty(path))
        {
            SyncFolderPath = path;
            SaveSettings();
        }
    }

    [RelayCommand]
    private async Task BrowseOneDrivePath()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.Desktop,
            FileTypeFilter = { "*" }
        };
        // In a desktop WinUI app, the picker must be given the owner window handle before it can
        // be shown.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            // Setting the path raises OnSyncFolderPathChanged, which saves and restarts a running
            // sync.
            SyncFolderPath = folder.Path;
            SaveSettings();
        }
    }

    private void UpdateSyncStatus()
    {
        // Checks run in order: disabled, then no folder, then last sync time. The time is shown as
        // local HH:mm:ss, such as "14:05:09", or as a waiting text when no sync has happened yet.
        if (!SyncEnabled)
        {
            SyncStatus = Lang.Get("Sync_Disabled");
            return;
        }
        if (string.IsNullOrEmpty(SyncFolderPath))
        {
            SyncStatus = Lang.Get("Sync_NoPath");
            return;
        }
        var last = _syncService.Value.LastSyncTime;
        SyncStatus = last.HasValue
            ? Lang.Format("Sync_LastSync", last.Value.LocalDateTime.ToString("HH:mm:ss"))
            : Lang.Get("Sync_WaitingFirstSync");
    }

    [RelayCommand]
    private void AddExcludedApp(ExcludedApp app)
    {
        // Duplicates are matched by process name, ignoring case, so adding "notepad" while
        // "Notepad" is listed does nothing.
        if (ExcludedApps.Any(a => a.ProcessName.Equals(app.ProcessName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _settingsService.AddExcludedApp(app);
        ExcludedApps.Add(app);
    }

    [RelayCommand]
    private void RemoveExcludedApp(ExcludedApp app)
    {
        // The service removes by process name, while the list removes this exact instance.
        _settingsService.RemoveExcludedApp(app.ProcessName);
        ExcludedApps.Remove(app);
    }

    [RelayCommand]
    private async Task BrowseExcludedApp()
    {
        // Uses the Win32 open-file dialog through P/Invoke. lStructSize is filled from
        // Marshal.SizeOf so the native call sees the structure's marshalled size.
        var ofn = new OPENFILENAME();
        ofn.lStructSize = Marshal.SizeOf(ofn);
        ofn.hwndOwner = WindowNative.GetWindowHandle(App.MainWindow);
        // Filter entries are description/pattern pairs, each ended by a null character, with an
        // extra null ending the list.
        ofn.lpstrFilter = "应用程序和快捷方式 (*.exe;*.lnk)\0*.exe;*.lnk\0所有文件 (*.*)\0*.*\0";
        // Buffer the dialog writes the chosen path into; nMaxFile must match its length of 260
        // characters.
        ofn.lpstrFile = new string('\0', 260);
        ofn.nMaxFile = 260;
        ofn.lpstrInitialDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        ofn.lpstrTitle = "选择要排除的应用程序";
        ofn.Flags = 0x00001000 | 0x00000800;

        // Returns false on cancel or failure; either way nothing is added.
        if (!GetOpenFileName(ref ofn))
        {
            return;
        }

        // The path is followed by unused null padding from the buffer, which is trimmed off.
        var selectedPath = ofn.lpstrFile.TrimEnd('\0');
        if (string.IsNullOrEmpty(selectedPath))
        {
            return;
        }

        try
        {
            var exePath = selectedPath;
            string shortcutDisplayName = string.Empty;

            // For a shortcut, the target executable supplies the process name and icon, while the
            // shortcut's own name becomes the display name.
            if (selectedPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                shortcutDisplayName = Path.GetFileNameWithoutExtension(selectedPath);
                exePath = ResolveShortcut(selectedPath);
                // A shortcut that cannot be resolved, or that points at a missing file, is dropped
                // silently.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    return;
                }
            }

            // For example, "C:\Apps\notepad.exe" gives the process name "notepad".
            var processName = Path.GetFileNameWithoutExtension(exePath);
            var displayName = GetBestDisplayName(exePath, shortcutDisplayName);

            var newApp = new ExcludedApp
            {
                ProcessName = processName,
                DisplayName = displayName,
                IconPath = exePath,
                IconSource = await AppIconCache.GetIconAsync(exePath)
            };

            // Goes through the command method so the same case-insensitive duplicate check
            // applies.
            AddExcludedApp(newApp);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Reads a .lnk target through the WScript.Shell COM object, bound late with dynamic, and
    /// releases both COM objects after the target is read. Any failure yields an empty string,
    /// which the caller treats as unresolvable.
    /// </summary>
    private string ResolveShortcut(string shortcutPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null)
            { 
                return string.Empty; 
            }
            
            var shell = Activator.CreateInstance(shellType);
            if (shell == null) 
            {
                return string.Empty; 
            }

            dynamic dynShell = shell;
            dynamic shortcut = dynShell.CreateShortcut(shortcutPath);
            string targetPath = shortcut.TargetPath ?? string.Empty;

            Marshal.ReleaseComObject(shortcut);
            Marshal.ReleaseComObject(shell);

            return targetPath;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Priority order: the shortcut name, then the file's ProductName, then FileDescription, then
    /// the bare file name. The file name is also the fallback when version info cannot be read.
    /// </summary>
    private string GetBestDisplayName(string exePath, string shortcutDisplayName)
    {
        if (!string.IsNullOrEmpty(shortcutDisplayName))
        {
            return shortcutDisplayName;
        }

        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
            if (!string.IsNullOrEmpty(versionInfo.ProductName))
            {
                return versionInfo.ProductName;
            }
            if (!string.IsNullOrEmpty(versionInfo.FileDescription))
            {
                return versionInfo.FileDescription;
            }
        }
        catch
        {
        }

        return Path.GetFileNameWithoutExtension(exePath);
    }

    /// <summary>
    /// Fills IconSource from the icon cache for an entry loaded from settings. Entries without an
    /// IconPath keep no icon, and errors are ignored.
    /// </summary>
    private async Task LoadAppIconAsync(ExcludedApp app)
    {
        if (string.IsNullOrEmpty(app.IconPath))
        {
            return;
        }

        try
        {
            app.IconSource = await AppIconCache.GetIconAsync(app.IconPath);
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void OpenDataDirectory()
    {
        try
        {
            // UseShellExecute makes the shell open the folder path itself instead of treating it
            // as an executable; failures are ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = DataDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
        }
    }

    [RelayCommand]
    private async Task BrowseDataDirectory()
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.Desktop,
            FileTypeFilter = { "*" }
        };
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            // Saved with the restart hint by OnCustomDataDirectoryChanged.
            CustomDataDirectory = folder.Path;
        }
    }

    [RelayCommand]
    private async Task ResetDataDirectory()
    {
        var dialog = new ContentDialog
        {
            Title = Lang.Get("Data_ResetDirConfirmTitle"),
            Content = Lang.Get("Data_ResetDirConfirmMsg"),
            PrimaryButtonText = Lang.Get("Common_OK"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // An empty custom directory means the default location is used after a restart; the
            // change is saved with the restart hint by OnCustomDataDirectoryChanged.
            CustomDataDirectory = string.Empty;
        }
    }

    /// <summary>
    /// Shown through the dispatcher by OnCustomDataDirectoryChanged; it has only a close button.
    /// </summary>
    private async Task ShowRestartHintAsync()
    {
        var dialog = new ContentDialog
        {
            Title = Lang.Get("Data_RestartHintTitle"),
            Content = Lang.Get("Data_RestartHintBody"),
            CloseButtonText = Lang.Get("Common_OK"),
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };
        await dialog.ShowAsync();
    }

    [RelayCommand]
    private async Task ClearData()
    {
        // Kept in a local so its state can be read after the dialog closes; it is unchecked by
        // default.
        var syncCheckBox = new CheckBox
        {
            Content = Lang.Get("SettingsDlg_ClearAllDevices"),
            IsChecked = false,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SettingsDlg_ConfirmClear"),
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = Lang.Get("SettingsDlg_ClearDataMsg"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    syncCheckBox
                }
            },
            PrimaryButtonText = Lang.Get("SettingsDlg_ClearBtn"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // IsChecked is nullable, so only an explicit true counts.
            var clearAllDevices = syncCheckBox.IsChecked == true;

            // Local clips are removed first, then the data service's orphaned-image cleanup runs.
            _dataService.ClearClips();
            _dataService.CleanupOrphanedImages();

            // With the box checked, the sync data is cleared through the sync service as well.
            // Otherwise only the SkipRemoteImport flag is set and the settings are saved with
            // notification.
            if (clearAllDevices)
            {
                _syncService.Value.ClearSyncData(true);
            }
            else
            {
                _settingsService.Settings.Sync.SkipRemoteImport = true;
                _settingsService.Save(notify: true);
            }
            // Counts are refreshed whichever option was chosen for other devices.
            HistoryCount = _dataService.GetClipCount();
            UpdateDatabaseSize();
        }
    }

    [RelayCommand]
    private void ResetSettings()
    {
        // Settings are reset before hotkeys are registered again and before the properties are
        // reloaded from the reset values.
        _settingsService.ResetToDefaults();
        _hotKeyService.SetupDefaultHotKeys();
        LoadSettings();
        // Loading skips the theme and language handlers, so the reset values are applied here.
        App.UpdateTheme(Theme);
        Lang.Current.CurrentLanguage = Language;
    }

    [RelayCommand]
    private void RefreshInfo()
    {
        HistoryCount = _dataService.GetClipCount();
        UpdateDatabaseSize();
    }

    /// <summary>
    /// Runs with _isLoading set, so replacing names and re-selecting the index cannot save or
    /// re-apply the theme. Entries are replaced in place only where the text differs, and the loop
    /// stops at the shorter of the two lengths.
    /// </summary>
    public void RefreshThemeDisplayNames()
    {
        _isLoading = true;
        try
        {
            for (var i = 0; i < ThemeCodes.Length && i < ThemeDisplayNames.Count; i++)
            {
                var name = Lang.Get(ThemeLangKeys[ThemeCodes[i]]);
                if (ThemeDisplayNames[i] != name)
                {
                    ThemeDisplayNames[i] = name;
                }
            }
            // 触发 SelectedIndex 属性变更，强制 ComboBox 重新绑定
            var savedIdx = Array.IndexOf(ThemeCodes, Theme);
            SelectedThemeIndex = -1;
            SelectedThemeIndex = savedIdx >= 0 ? savedIdx : 0;
        }
        finally
        {
            _isLoading = false;
        }
    }

    #region 热键设置

    [RelayCommand]
    private async Task SetHistoryMenuHotKey()
    {
        // A null result means the dialog was cancelled, or closed with modifiers only, and the
        // stored hotkey stays. A cleared None+None result is stored like any other.
        var result = await ShowHotKeyDialogAsync(Lang.Get("SettingsDlg_SetHistoryHotkey"), _settingsService.Settings.HotKeys.HistoryMenu, HotKeyType.HistoryMenu);
        if (result != null)
        {
            // The combination is written to settings and saved, then the hotkey service is told to
            // register it for this type.
            _settingsService.Settings.HotKeys.HistoryMenu = result;
            HistoryMenuHotKey = result.ToString();
            _settingsService.Save(notify: true);
            _hotKeyService.UpdateHotKey(HotKeyType.HistoryMenu, result);
        }
    }

    [RelayCommand]
    private async Task SetSnippetMenuHotKey()
    {
        // Same flow as the history-menu command, applied to the snippet-menu hotkey.
        var result = await ShowHotKeyDialogAsync(Lang.Get("SettingsDlg_SetSnippetHotkey"), _settingsService.Settings.HotKeys.SnippetMenu, HotKeyType.SnippetMenu);
        if (result != null)
        {
            _settingsService.Settings.HotKeys.SnippetMenu = result;
            SnippetMenuHotKey = result.ToString();
            _settingsService.Save(notify: true);
            _hotKeyService.UpdateHotKey(HotKeyType.SnippetMenu, result);
        }
    }

    /// <summary>
    /// Captures a combination in a modal dialog. State lives in locals shared by the nested
    /// functions and event handlers: modifiers accumulate on each key-down, and the first A–Z or
    /// 0–9 key fixes the main key and stops capture. On OK it returns the combination, or None+None
    /// when nothing was captured or after Clear; otherwise it returns null.
    /// </summary>
    private async Task<HotKeyCombination?> ShowHotKeyDialogAsync(string title, HotKeyCombination current, HotKeyType targetType)
    {
        var capturedModifiers = ModifierKeys.None;
        var capturedKey = VirtualKey.None;
        var isCapturing = true;

        var dimForeground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorDisabledBrush"];
        var dimBackground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlFillColorDisabledBrush"];
        var activeBackground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];
        var activeTextBrush = new SolidColorBrush(Microsoft.UI.Colors.White);

        // Builds a dim badge; UpdateBadge later swaps its background and text brushes when that
        // part is captured.
        Border CreateBadge(string text)
        {
            return new Border
            {
                Background = dimBackground,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12, 6, 12, 6),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = dimForeground,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
        }

        var ctrlBadge = CreateBadge("Ctrl");
        var shiftBadge = CreateBadge("Shift");
        var altBadge = CreateBadge("Alt");
        // Built separately from CreateBadge to add MinWidth and the "?" placeholder, which the
        // captured key name replaces.
        var keyBadge = new Border
        {
            Background = dimBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 6, 12, 6),
            MinWidth = 40,
            Child = new TextBlock
            {
                Text = "?",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = dimForeground,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };

        TextBlock CreatePlus() => new() { Text = "+", FontSize = 16, Foreground = dimForeground, VerticalAlignment = VerticalAlignment.Center };

        var modifierPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 8, Margin = new Thickness(0, 12, 0, 12) };
        modifierPanel.Children.Add(ctrlBadge);
        modifierPanel.Children.Add(CreatePlus());
        modifierPanel.Children.Add(shiftBadge);
        modifierPanel.Children.Add(CreatePlus());
        modifierPanel.Children.Add(altBadge);
        modifierPanel.Children.Add(CreatePlus());
        modifierPanel.Children.Add(keyBadge);

        var hintText = new TextBlock { Text = Lang.Get("SettingsDlg_PressKeyHint"), Foreground = dimForeground, FontSize = 12, TextAlignment = TextAlignment.Center };
        // Hidden until CheckConflict finds a clash.
        var conflictText = new TextBlock { Text = "", Foreground = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed), FontSize = 12, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        var panel = new StackPanel { Spacing = 4, MinWidth = 300 };
        panel.Children.Add(hintText);
        panel.Children.Add(modifierPanel);
        panel.Children.Add(conflictText);

        var clearButton = new Button { Content = Lang.Get("SettingsDlg_Clear"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
        // Clearing resets capture so the next key press starts a fresh combination. Pressing OK
        // after a clear returns the disabled None+None combination.
        clearButton.Click += (s, e) =>
        {
            // 点击清除：设为无修饰键、无主键，表示禁用该热键
            capturedModifiers = ModifierKeys.None;
            capturedKey = VirtualKey.None;
            isCapturing = true; // 允许后续按键覆盖
            conflictText.Visibility = Visibility.Collapsed;
            // 全部回到初始灰色
            UpdateBadge(ctrlBadge, false);
            UpdateBadge(shiftBadge, false);
            UpdateBadge(altBadge, false);
            UpdateBadge(keyBadge, false);
            ((TextBlock)keyBadge.Child).Text = "?";
        };
        panel.Children.Add(clearButton);

        void UpdateBadge(Border badge, bool active)
        {
            badge.Background = active ? activeBackground : dimBackground;
            if (badge.Child is TextBlock tb)
            {
                tb.Foreground = active ? activeTextBrush : dimForeground;
            }
        }

        // Only a combination with a main key is checked. The warning is advisory and the OK button
        // stays enabled, so a conflicting combination can still be returned.
        void CheckConflict()
        {
            if (capturedKey == VirtualKey.None)
            {
                conflictText.Visibility = Visibility.Collapsed;
                return;
            }

            var combo = new HotKeyCombination { Modifiers = capturedModifiers, Key = capturedKey };
            var conflict = FindConflictingHotKey(combo, targetType);
            if (conflict != null)
            {
                conflictText.Text = Lang.Format("SettingsDlg_Conflict", conflict);
                conflictText.Visibility = Visibility.Visible;
            }
            else
            {
                conflictText.Visibility = Visibility.Collapsed;
            }
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_OK"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            XamlRoot = App.MainWindow?.Content?.XamlRoot,
            IsPrimaryButtonEnabled = true
        };

        // Every key is marked handled first, so keys are consumed by the capture instead of
        // reaching the dialog's content.
        dialog.PreviewKeyDown += (s, e) =>
        {
            e.Handled = true;

            // Once a main key is captured, further keys are ignored until Clear is pressed.
            if (!isCapturing)
            {
                return;
            }

            var key = e.Key;

            // Modifiers are only ever added: pressing Ctrl, releasing it, then pressing Shift and
            // V still yields Ctrl+Shift+V.
            if (key is WinVirtualKey.Control or WinVirtualKey.LeftControl or WinVirtualKey.RightControl)
            {
                capturedModifiers |= ModifierKeys.Control;
                UpdateBadge(ctrlBadge, true);
                return;
            }
            if (key is WinVirtualKey.Shift or WinVirtualKey.LeftShift or WinVirtualKey.RightShift)
            {
                capturedModifiers |= ModifierKeys.Shift;
                UpdateBadge(shiftBadge, true);
                return;
            }
            if (key is WinVirtualKey.Menu or WinVirtualKey.LeftMenu or WinVirtualKey.RightMenu)
            {
                capturedModifiers |= ModifierKeys.Alt;
                UpdateBadge(altBadge, true);
                return;
            }
            // The Windows key cannot be part of a combination and is ignored.
            if (key is WinVirtualKey.LeftWindows or WinVirtualKey.RightWindows)
            {
                return;
            }

            // Keys outside the letter and digit ranges map to None and are ignored, leaving
            // capture open.
            var vk = ConvertKey(key);
            if (vk != VirtualKey.None)
            {
                capturedKey = vk;
                ((TextBlock)keyBadge.Child).Text = vk.ToString();
                UpdateBadge(keyBadge, true);
                isCapturing = false;
                CheckConflict();
            }
        };

        // Stops Alt presses from invoking access keys while a combination is being captured.
        dialog.AccessKeyInvoked += (s, e) => e.Handled = true;

        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.Primary)
        {
            // 热键被清除（None + None）
            if (capturedKey == VirtualKey.None && capturedModifiers == ModifierKeys.None)
            {
                return new HotKeyCombination { Modifiers = ModifierKeys.None, Key = VirtualKey.None };
            }
            // Modifiers without a main key fall through to null, so the stored hotkey is kept.
            if (capturedKey != VirtualKey.None)
            {
                return new HotKeyCombination
                {
                    Modifiers = capturedModifiers,
                    Key = capturedKey
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Compares the new combination with each other stored hotkey in the order history, snippet,
    /// clear-history, skipping the type being edited and any hotkey that is not configured. Returns
    /// the localised name of the first exact match of modifiers and key, or null.
    /// </summary>
    private string? FindConflictingHotKey(HotKeyCombination newCombo, HotKeyType targetType)
    {
        var settings = _settingsService.Settings.HotKeys;

        if (targetType != HotKeyType.HistoryMenu && settings.HistoryMenu.IsConfigured)
        {
            if (settings.HistoryMenu.Modifiers == newCombo.Modifiers && settings.HistoryMenu.Key == newCombo.Key)
            {
                return Lang.Get("SettingsDlg_ConflictHistory");
            }
        }
        if (targetType != HotKeyType.SnippetMenu && settings.SnippetMenu.IsConfigured)
        {
            if (settings.SnippetMenu.Modifiers == newCombo.Modifiers && settings.SnippetMenu.Key == newCombo.Key)
            {
                return Lang.Get("SettingsDlg_ConflictSnippet");
            }
        }
        // ClearHistory can be null in the stored settings, so it is checked before IsConfigured is
        // read.
        if (targetType != HotKeyType.ClearHistory && settings.ClearHistory != null && settings.ClearHistory.IsConfigured)
        {
            if (settings.ClearHistory.Modifiers == newCombo.Modifiers && settings.ClearHistory.Key == newCombo.Key)
            {
                return Lang.Get("SettingsDlg_ConflictClearHistory");
            }
        }

        return null;
    }

    #endregion

    #region 配置导入导出

    [RelayCommand]
    private async Task ExportConfig()
    {
        try
        {
            var picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeChoices.Add(Lang.Get("SettingsDlg_ConfigPackage"), new List<string> { ".zip" });
            // Suggests a name ending in the current date as yyyyMMdd; the .zip choice above sets
            // the extension.
            picker.SuggestedFileName = $"copyra-config-{DateTime.Now:yyyyMMdd}";

            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSaveFileAsync();
            if (file != null)
            {
                // Each folder gets its snippets attached before export, so the package holds
                // folders and their contents together.
                var folders = _dataService.GetFolders().ToList();
                foreach (var folder in folders)
                {
                    folder.Snippets = _dataService.GetSnippets(folder.Id.ToString()).ToList();
                }
                // Any exception from picking or exporting is shown in a failure dialog instead of
                // propagating.
                _settingsService.ExportConfig(file.Path, folders);
                await ShowMessageDialogAsync(Lang.Get("SettingsDlg_ExportSuccess"), Lang.Format("SettingsDlg_ExportSuccessMsg", file.Path));
            }
        }
        catch (Exception ex)
        {
            await ShowMessageDialogAsync(Lang.Get("SettingsDlg_ExportFailed"), Lang.Format("SettingsDlg_ExportFailedMsg", ex.Message));
        }
    }

    [RelayCommand]
    private async Task ImportConfig()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeFilter.Add(".zip");

        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            return;
        }

        var confirmDialog = new ContentDialog
        {
            Title = Lang.Get("SettingsDlg_ConfirmImport"),
            Content = Lang.Get("SettingsDlg_ImportMsg"),
            PrimaryButtonText = Lang.Get("SettingsDlg_ImportBtn"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };

        var result = await confirmDialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        try
        {
            // A null config means the file could not be turned into a configuration, and the
            // failure dialog names the file.
            var config = _settingsService.ImportConfig(file.Path);
            if (config == null)
            {
                await ShowMessageDialogAsync(Lang.Get("SettingsDlg_ImportFailed"), Lang.Format("SettingsDlg_ImportFailedMsg", file.Path));
                return;
            }
            var hadSnippets = false;
            // Imported folders are added alongside existing ones, not merged. Each folder and
            // snippet gets a new ObjectId so it cannot collide with stored records.
            if (config.SnippetFolders != null)
            {
                foreach (var folder in config.SnippetFolders)
                {
                    // The snippets are copied out and the folder's list emptied before
                    // CreateFolder, so the folder is stored without embedded snippets. Each
                    // snippet is then stored separately, with FolderId pointing at the folder's
                    // new id.
                    var originalSnippets = folder.Snippets.ToList();
                    folder.Snippets.Clear();
                    folder.Id = ObjectId.NewObjectId();
                    _dataService.CreateFolder(folder);

                    foreach (var snippet in originalSnippets)
                    {
                        snippet.Id = ObjectId.NewObjectId();
                        snippet.FolderId = folder.Id;
                        _dataService.CreateSnippet(snippet);
                    }
                }
                // Set whenever the package has a folder list, even an empty one.
                hadSnippets = true;
            }

            // Settings are reloaded first so the view reflects imported values, and the imported
            // theme and language are applied (loading skips their handlers); then hotkeys are
            // registered again from the imported configuration.
            LoadSettings();
            App.UpdateTheme(Theme);
            Lang.Current.CurrentLanguage = Language;
            _hotKeyService.SetupDefaultHotKeys();
            if (hadSnippets)
            {
                // Raised through the sync service with FoldersChanged set.
                _syncService.Value.RaiseSnippetImported(new SnippetSyncEventArgs { FoldersChanged = true });
            }
            await ShowMessageDialogAsync(Lang.Get("SettingsDlg_ImportSuccess"), Lang.Get("SettingsDlg_ImportSuccessMsg"));
        }
        catch (Exception ex)
        {
            // Folders and snippets created before an exception stay stored; the error is reported
            // in a dialog.
            await ShowMessageDialogAsync(Lang.Get("SettingsDlg_ImportFailed"), Lang.Format("SettingsDlg_ImportFailedMsg", ex.Message));
        }
    }

    /// <summary>
    /// Single-button dialog anchored to the main window's XamlRoot.
    /// </summary>
    private async Task ShowMessageDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = Lang.Get("Common_OK"),
            XamlRoot = App.MainWindow?.Content?.XamlRoot
        };

        await dialog.ShowAsync();
    }

    #endregion

    #region Property Changed Handlers

    /// <summary>
    /// Passed straight to the service, since SaveSettings does not copy this value.
    /// </summary>
    partial void OnLaunchAtStartupChanged(bool value)
    {
        _settingsService.SetLaunchAtStartup(value);
    }

    /// <summary>
    /// An out-of-range value is replaced by the nearest bound, which re-enters this handler with a
    /// valid value that is then saved: 2 becomes 3, and 9 becomes 6.
    /// </summary>
    partial void OnFolderCountChanged(int value)
    {
        if (value < 3)
        {
            FolderCount = 3;
            return;
        }
        if (value > 6)
        {
            FolderCount = 6;
            return;
        }
        SaveSettings();
    }

    /// <summary>
    /// Clamped to 1–20 the same way: 0 becomes 1, and 25 becomes 20.
    /// </summary>
    partial void OnMaxItemsPerFolderChanged(int value)
    {
        if (value < 1)
        {
            MaxItemsPerFolder = 1;
            return;
        }
        if (value > 20)
        {
            MaxItemsPerFolder = 20;
            return;
        }
        SaveSettings();
    }

    /// <summary>
    /// Plain toggles save the whole settings object on each change; SaveSettings skips the write
    /// during loading.
    /// </summary>
    partial void OnShowTrayIconChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnAutoPasteChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnAutoPasteOnNumberKeyChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnMoveToTopOnSelectChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnDeduplicateContentChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnOverwriteSameHistoryChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnStoreImageChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnStoreFilesChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnStoreFoldersChanged(bool value)
    {
        SaveSettings();
    }

    /// <summary>
    /// Not clamped, unlike the folder and interval values, so any integer is saved.
    /// </summary>
    partial void OnMaxMenuItemTitleLengthChanged(int value)
    {
        SaveSettings();
    }

    partial void OnShowNumbersInMenuChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnNumbersStartFromZeroChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnShowIconsInMenuChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnShowImagePreviewChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnShowColorPreviewChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnThumbnailWidthChanged(int value)
    {
        SaveSettings();
    }

    partial void OnThumbnailHeightChanged(int value)
    {
        SaveSettings();
    }

    partial void OnConfirmBeforeClearChanged(bool value)
    {
        SaveSettings();
    }

    /// <summary>
    /// Guarded here as well as in SaveSettings because UpdateTheme would otherwise run during
    /// loading. ResetSettings and ImportConfig apply the theme themselves.
    /// </summary>
    partial void OnThemeChanged(string value)
    {
        if (_isLoading)
        {
            return;
        }

        SaveSettings();
        App.UpdateTheme(value);
    }

    /// <summary>
    /// Turns a combo-box index into a theme code. For example, index 2 sets Theme to "dark", which
    /// saves and applies it; an index of -1 from a cleared selection, or an unchanged code, is
    /// ignored.
    /// </summary>
    partial void OnSelectedThemeIndexChanged(int value)
    {
        if (_isLoading)
        {
            return;
        }

        if (value >= 0 && value < ThemeCodes.Length)
        {
            var code = ThemeCodes[value];
            if (Theme != code)
            {
                Theme = code;
            }
        }
    }

    /// <summary>
    /// Saved first, then the UI language is switched.
    /// </summary>
    partial void OnLanguageChanged(string value)
    {
        if (_isLoading)
        {
            return;
        }

        SaveSettings();
        Lang.Current.CurrentLanguage = value;
    }

    /// <summary>
    /// Same index-to-code mapping as the theme handler; for example, index 2 gives "en-US".
    /// </summary>
    partial void OnSelectedLanguageIndexChanged(int value)
    {
        if (_isLoading)
        {
            return;
        }

        if (value >= 0 && value < LanguageCodes.Length)
        {
            var code = LanguageCodes[value];
            if (Language != code)
            {
                Language = code;
            }
        }
    }

    /// <summary>
    /// Clamped to 100–1000: 50 becomes 100, and 1500 becomes 1000.
    /// </summary>
    partial void OnDoubleDigitInputIntervalChanged(int value)
    {
        if (value < 100)
        {
            DoubleDigitInputInterval = 100;
            return;
        }
        if (value > 1000)
        {
            DoubleDigitInputInterval = 1000;
            return;
        }
        SaveSettings();
    }

    partial void OnCustomDataDirectoryChanged(string value)
    {
        if (_isLoading)
        {
            return;
        }
        // The new data directory is only saved and is not applied to the running data service,
        // hence the restart hint, shown on the main window's thread once the edit is done.
        SaveSettings();
        App.MainWindow?.DispatcherQueue.TryEnqueue(async () => await ShowRestartHintAsync());
    }

    /// <summary>
    /// Guarded so that loading a stored true neither starts sync nor prompts. The settings are
    /// saved before Start or Stop, and the image prompt runs without awaiting and only when image
    /// sync is off.
    /// </summary>
    partial void OnSyncEnabledChanged(bool value)
    {
        if (_isLoading)
        {
            return;
        }
        SaveSettings();
        if (value)
        {
            _syncService.Value.Start();
            if (!SyncImages)
            {
                _ = PromptImageSyncAsync();
            }
        }
        else
        {
            _syncService.Value.Stop();
        }
        UpdateSyncStatus();
    }

    /// <summary>
    /// A running sync is stopped and started again so it uses the new folder; when sync is off,
    /// only the path is saved.
    /// </summary>
    partial void OnSyncFolderPathChanged(string value)
    {
        if (_isLoading)
        {
            return;
        }
        SaveSettings();
        if (SyncEnabled)
        {
            _syncService.Value.Stop();
            _syncService.Value.Start();
        }
        UpdateSyncStatus();
    }

    partial void OnSyncClipHistoryChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnSyncSnippetsChanged(bool value)
    {
        SaveSettings();
    }

    partial void OnSyncImagesChanged(bool value)
    {
        SaveSettings();
    }

    /// <summary>
    /// Clamped to 10–300 seconds: 5 becomes 10, and 600 becomes 300.
    /// </summary>
    partial void OnSyncIntervalSecondsChanged(int value)
    {
        if (value < 10)
        {
            SyncIntervalSeconds = 10;
            return;
        }
        if (value > 300)
        {
            SyncIntervalSeconds = 300;
            return;
        }
        SaveSettings();
    }

    #endregion

    // 将 Windows.System.VirtualKey 转换为 Copyra.Models.VirtualKey
    internal static VirtualKey ConvertKey(WinVirtualKey winKey)
    {
        // Only letters and digits are accepted: 65–90 are A–Z and 48–57 are 0–9 in Windows
        // virtual-key numbering, and the value is cast unchanged to the model enum. Any other key,
        // such as F1 or Space, returns None.
        int key = (int)winKey;
        if (key >= 65 && key <= 90)
        {
            return (VirtualKey)key;
        }
        if (key >= 48 && key <= 57)
        {
            return (VirtualKey)key;
        }
        return VirtualKey.None;
    }

    #region Win32 API Structures

    /// <summary>
    /// Mirrors the native open-file structure field for field. The P/Invoke call relies on the
    /// sequential layout and field order, and CharSet.Auto marshals the strings in the platform's
    /// native width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct OPENFILENAME
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hInstance;
        public string lpstrFilter;
        public string lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public string lpstrFile;
        public int nMaxFile;
        public string lpstrFileTitle;
        public int nMaxFileTitle;
        public string lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public nint lCustData;
        public nint lpfnHook;
        public string lpTemplateName;
        public nint pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    /// <summary>
    /// Returns true only when a file was confirmed; the path is then read from lpstrFile.
    /// </summary>
    [DllImport("comdlg32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetOpenFileName(ref OPENFILENAME lpofn);

    #endregion
}
