/*
 * Holds an in-memory copy of the clip folders and their items, and drives keyboard navigation
 * between the folder list and the item list of the selected folder. LoadFoldersAsync rebuilds
 * Folders from the data service and is the shared refresh path: clipboard changes, sync imports,
 * changes to folder settings and several commands all end by calling it. The service event
 * handlers queue their work on the main window's dispatcher before they touch the collections.
 * Selection is kept as two index/object pairs, one for the folder and one for the item, and these
 * must stay in step. Setting SelectedFolder refills SelectedFolderItems through the generated
 * change hook. Cleanup detaches the three handlers that the constructor attaches.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Copyra.Models;
using Copyra.Services;
using Copyra.Views;
using LiteDB;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Copyra.ViewModels;

/// <summary>
/// 主窗口视图模型 (9宫格版)
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly IClipboardService _clipboardService;
    private readonly IPasteService _pasteService;
    private readonly ISettingsService _settingsService;
    private readonly IDataService _dataService;
    private readonly ISyncService _syncService;
    /// <summary>
    /// Is true while a delayed reload triggered by a clipboard change is waiting or running.
    /// Clipboard notifications that arrive in that window are dropped, so a burst of copies
    /// produces one reload. It is only read and written inside callbacks queued on the dispatcher.
    /// </summary>
    private bool _reloadPending;

    /// <summary>
    /// 文件夹集合
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ClipFolder> _folders = new();

    /// <summary>
    /// 当前选中的文件夹
    /// </summary>
    [ObservableProperty]
    private ClipFolder? _selectedFolder;

    /// <summary>
    /// 当前选中的文件夹索引
    /// </summary>
    [ObservableProperty]
    private int _selectedFolderIndex = 0;

    /// <summary>
    /// 当前文件夹的条目列表
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ClipItem> _selectedFolderItems = new();

    /// <summary>
    /// 当前文件夹是否为空
    /// </summary>
    [ObservableProperty]
    private bool _isSelectedFolderEmpty = true;

    /// <summary>
    /// 当前选中的剪贴板条目
    /// </summary>
    [ObservableProperty]
    private ClipItem? _selectedItem;

    /// <summary>
    /// 当前选中的条目索引
    /// </summary>
    [ObservableProperty]
    private int _selectedItemIndex = -1;

    /// <summary>
    /// 是否处于条目选择模式
    /// </summary>
    [ObservableProperty]
    private bool _isItemSelectionMode;

    /// <summary>
    /// 是否展开状态
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// 展开状态变化事件
    /// </summary>
    public event Action<bool>? ExpandedStateChanged;

    /// <summary>
    /// 搜索文本
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// 搜索框是否可见
    /// </summary>
    [ObservableProperty]
    private bool _isSearchVisible;

    /// <summary>
    /// 总条目数
    /// </summary>
    [ObservableProperty]
    private int _totalItemCount;

    /// <summary>
    /// 是否为空
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty = true;

    /// <summary>
    /// 粘贴目标是否仅文本应用
    /// </summary>
    [ObservableProperty]
    private bool _isTargetTextOnly;

    /// <summary>
    /// Holds the folder count and per-folder limit seen at the last load, in the form
    /// "FolderCount_MaxItemsPerFolder". For example, 9 folders of 50 items gives "9_50".
    /// OnSettingsChanged compares against it, so changes to any other setting leave it equal and
    /// cause no reload.
    /// </summary>
    private string _currentConfigSignature = "";

    /// <summary>
    /// The services keep references to this instance through the handlers attached here until
    /// Cleanup removes them.
    /// </summary>
    public MainViewModel(
        IClipboardService clipboardService,
        IPasteService pasteService,
        ISettingsService settingsService,
        IDataService dataService,
        ISyncService syncService)
    {
        _clipboardService = clipboardService;
        _pasteService = pasteService;
        _settingsService = settingsService;
        _dataService = dataService;
        _syncService = syncService;

        // 监听剪贴板变化
        _clipboardService.ClipboardChanged += OnClipboardChanged;

        // 监听远程数据同步
        _syncService.ClipImported += OnClipImported;

        // 监听设置变化 (监听数量变更以刷新列表)
        _settingsService.SettingsChanged += OnSettingsChanged;
    }

    /// <summary>
    /// 初始化
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        // The first load runs only after the base initialization has finished.
        await LoadFoldersAsync();
    }

    /// <summary>
    /// 加载文件夹和条目
    /// </summary>
    private Task LoadFoldersAsync([System.Runtime.CompilerServices.CallerMemberName] string caller = null!)
    {
        // The caller name is filled in by CallerMemberName, for example "InitializeAsync" or
        // "DeleteItem", which shows which path caused the reload.
        DebugLog.Log($"[UI] LoadFoldersAsync 被调用 (来自: {caller})");
        // The finally block resets IsLoading even when a data-service call throws.
        IsLoading = true;

        try
        {
            var settings = _settingsService.Settings;

            // Folders are created or adjusted to the configured counts before they are read, so
            // the list that follows matches the current settings.
            _dataService.EnsureClipFoldersExist(settings.FolderCount, settings.MaxItemsPerFolder);
            _currentConfigSignature = $"{settings.FolderCount}_{settings.MaxItemsPerFolder}";

            var folders = _dataService.GetClipFolders().ToList();
            var maxItems = _settingsService.Settings.MaxItemsPerFolder;

            // Bound views see a reset followed by one add per folder. A folder whose full load
            // returns null is skipped, so Folders can hold fewer entries than GetClipFolders
            // returned.
            Folders.Clear();
            foreach (var folder in folders)
            {
                var folderWithItems = _dataService.GetClipFolderWithItems(folder.Id.ToString(), maxItems);
                if (folderWithItems != null)
                {
                    Folders.Add(folderWithItems);
                }
            }

            // For example, folders with 3, 0 and 5 items give a TotalItemCount of 8, and IsEmpty
            // is false.
            TotalItemCount = Folders.Sum(f => f.ItemCount);
            IsEmpty = TotalItemCount == 0;

            // The active folder is preferred, with the first folder as a fallback. When no folders
            // exist at all, the previous SelectedFolder is left unchanged. Item selection ends,
            // since its index and item belong to the replaced lists.
            var initialFolder = Folders.FirstOrDefault(f => f.IsActive) ?? Folders.FirstOrDefault();
            if (initialFolder != null)
            {
                SelectedFolder = initialFolder;
                SelectedFolderIndex = Folders.IndexOf(initialFolder);
            }
            ExitItemSelectionMode();
        }
        finally
        {
            IsLoading = false;
        }
        
        // All the work above runs synchronously, so the returned task is already complete and
        // callers that await it see the rebuilt state at once.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 选中文件夹变化时同步条目列表
    /// </summary>
    partial void OnSelectedFolderChanged(ClipFolder? value)
    {
        // The toolkit runs this hook only when the new value differs from the old one. After a
        // reload the folder objects are new instances, so the item list is always rebuilt.
        SelectedFolderItems.Clear();
        if (value != null)
        {
            foreach (var item in value.Items)
            {
                SelectedFolderItems.Add(item);
            }
            // Icon loading is started without being awaited and keeps running while the UI
            // continues. Failures are swallowed inside LoadSourceAppIconsAsync.
            _ = LoadSourceAppIconsAsync(value.Items);
        }
        // A null folder leaves the list cleared, so the folder counts as empty.
        IsSelectedFolderEmpty = SelectedFolderItems.Count == 0;
    }

    /// <summary>
    /// 剪贴板变化处理
    /// </summary>
    private void OnClipboardChanged(object? sender, ClipItem newItem)
    {
        // When there is no main window, or the queue refuses the callback, this notification does
        // not lead to a reload.
        App.MainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            if (_reloadPending)
                return;

            _reloadPending = true;
            try
            {
                // With the delay, several copies within 300 ms lead to one reload. The reload
                // reads the data as stored after the delay, so it includes items saved by the
                // dropped notifications.
                await Task.Delay(300);
                await LoadFoldersAsync();
            }
            finally { _reloadPending = false; }
        });
    }

    /// <summary>
    /// 文件传输收到新条目
    /// </summary>
    private void OnClipImported(object? sender, ClipItem importedItem)
    {
        App.MainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            // 检查条目是否已存在于任何文件夹中 (缩略图生成阶段的二次通知)
            var existingItem = Folders.SelectMany(f => f.Items).FirstOrDefault(i => i.Id == importedItem.Id);
            // The Id is matched across every folder. Each property is assigned only when it
            // differs, so bound thumbnails are not refreshed for nothing.
            if (existingItem != null)
            {
                DebugLog.Log($"[Sync] OnClipImported: 已有条目 {importedItem.Id.ToString()[..8]}, 仅更新缩略图属性");
                if (importedItem.IsLoadingThumbnail != existingItem.IsLoadingThumbnail)
                    existingItem.IsLoadingThumbnail = importedItem.IsLoadingThumbnail;
                if (!string.Equals(importedItem.ThumbnailPath, existingItem.ThumbnailPath, StringComparison.Ordinal))
                    existingItem.ThumbnailPath = importedItem.ThumbnailPath;
                if (!string.Equals(importedItem.ImagePath, existingItem.ImagePath, StringComparison.Ordinal))
                    existingItem.ImagePath = importedItem.ImagePath;
                // 直接属性已更新, UI 通过数据绑定自动刷新
                return;
            }

            // 新条目 — 检查是否需要刷新列表
            var activeFolder = Folders.FirstOrDefault(f => f.IsActive);
            // A new item is not reloaded into view while the user is looking at a folder other
            // than the active one. If either folder is null, the reload goes ahead.
            if (SelectedFolder != null && activeFolder != null && SelectedFolder.Id != activeFolder.Id)
            {
                DebugLog.Log($"[Sync] OnClipImported: 新条目 {importedItem.Id.ToString()[..8]}, 用户在非活动文件夹, 跳过刷新");
                return;
            }

            DebugLog.Log($"[Sync] OnClipImported: 新条目 {importedItem.Id.ToString()[..8]}, 需要刷新列表");
            // Both ids are captured before the reload, because LoadFoldersAsync replaces the
            // folder objects and ends item selection.
            var selectedFolderId = SelectedFolder?.Id;
            var selectedItemId = SelectedItem?.Id;

            await LoadFoldersAsync();

            // When the previously viewed folder no longer exists, ReselectFolder returns null and
            // the folder chosen by the reload stays.
            if (ReselectFolder(selectedFolderId) is { } restoredFolder && selectedItemId != null)
            {
                // Item selection is restored only when that item is still in the reloaded
                // folder. Otherwise the selection stays as the reload left it.
                var restoredItemIndex = restoredFolder.Items.FindIndex(i => i.Id == selectedItemId);
                if (restoredItemIndex >= 0)
                {
                    IsItemSelectionMode = true;
                    SelectedItemIndex = restoredItemIndex;
                    // Mode, index and item are set together so that later navigation indexes into
                    // the restored folder's items.
                    SelectedItem = restoredFolder.Items[restoredItemIndex];
                }
            }
        });
    }

    /// <summary>
    /// 设置变更处理
    /// </summary>
    private void OnSettingsChanged(object? sender, string key)
    {
        var current = _settingsService.Settings;
        var signature = $"{current.FolderCount}_{current.MaxItemsPerFolder}";
        
        // Only a change in the folder count or the item limit reloads the folders.
        if (signature == _currentConfigSignature)
        {
            // 数量没变，直接忽略
            // (因为 AutoSaveSetting 会经过这里，但我们不需要刷新列表，UI 层会自己处理)
            return;
        }

        // The reload is queued on the dispatcher because the settings event may be raised off the
        // UI thread.
        App.MainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            await LoadFoldersAsync();
        });
    }

    /// <summary>
    /// 加载应用图标(缓存命中的直接赋值，未命中的后台异步获取)
    /// </summary>
    private async Task LoadSourceAppIconsAsync(IEnumerable<ClipItem> items)
    {
        // Icons are fetched one at a time in item order. Items without a source path, or that
        // already have an icon, are skipped, so running this again on the same items only fills in
        // the gaps.
        foreach (var item in items)
        {
            if (!string.IsNullOrEmpty(item.SourceAppPath) && item.SourceAppIconSource is null)
            {
                try
                {
                    item.SourceAppIconSource = await AppIconCache.GetIconAsync(item.SourceAppPath);
                }
                catch
                {
                    // 忽略图标加载失败
                }
            }
        }
    }

    #region Navigation & Selection

    /// <summary>
    /// 向上导航
    /// </summary>
    [RelayCommand]
    private void MoveUp()
    {
        // In item mode, Up walks toward index 0, and at index 0 it leaves item mode and returns to
        // the folder. In folder mode it steps the linear folder index, for example from 3 to 2,
        // and opens the panel.
        if (IsItemSelectionMode && SelectedFolder != null)
        {
            if (SelectedItemIndex > 0)
            {
                SelectedItemIndex--;
                SelectedItem = SelectedFolder.Items[SelectedItemIndex];
            }
            else
            {
                // 顶部，回到文件夹
                ExitItemSelectionMode();
            }
        }
        else if (SelectedFolderIndex > 0)
        {
            SelectedFolderIndex--;
            SelectedFolder = Folders[SelectedFolderIndex];
            ExpandPanelOnly();
        }
    }

    /// <summary>
    /// 向下导航
    /// </summary>
    [RelayCommand]
    private void MoveDown()
    {
        if (IsItemSelectionMode && SelectedFolder != null)
        {
            // Down stops at the last item and does not wrap. With 5 items, index 4 stays at 4.
            if (SelectedItemIndex < SelectedFolder.Items.Count - 1)
            {
                SelectedItemIndex++;
                SelectedItem = SelectedFolder.Items[SelectedItemIndex];
            }
        }
        else if (SelectedFolderIndex < Folders.Count - 1)
        {
            SelectedFolderIndex++;
            SelectedFolder = Folders[SelectedFolderIndex];
            ExpandPanelOnly();
        }
    }

    /// <summary>
    /// 向右导航 (只展开/进入)
    /// </summary>
    [RelayCommand]
    private void MoveRight()
    {
        // Right only enters item mode. Once already inside, it does nothing.
        if (!IsItemSelectionMode && SelectedFolder != null)
        {
            EnterItemSelectionMode();
        }
    }

    /// <summary>
    /// 向左导航 (退出)
    /// </summary>
    [RelayCommand]
    private void MoveLeft()
    {
        if (IsItemSelectionMode)
        {
            ExitItemSelectionMode();
        }
    }

    /// <summary>
    /// 进入条目选择模式
    /// </summary>
    private void EnterItemSelectionMode()
    {
        // An empty folder only opens the panel and does not enter item mode, so SelectedItemIndex
        // stays at -1.
        if (SelectedFolder == null) return;
        
        // 如果文件夹为空，只展开面板，不进入选择模式
        if (SelectedFolder.Items.Count == 0)
        {
            if (!IsExpanded)
            {
                IsExpanded = true;
                ExpandedStateChanged?.Invoke(true);
            }
            return;
        }

        IsItemSelectionMode = true;
        if (SelectedFolder.Items.Count > 0)
        {
            SelectedItemIndex = 0;
            SelectedItem = SelectedFolder.Items[0];
        }
        else
        {
            SelectedItemIndex = -1;
            SelectedItem = null;
        }

        if (!IsExpanded)
        {
            IsExpanded = true;
            ExpandedStateChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// 退出条目选择模式
    /// </summary>
    private void ExitItemSelectionMode()
    {
        // Only the item selection is cleared. IsExpanded and ExpandedStateChanged are left
        // untouched.
        IsItemSelectionMode = false;
        SelectedItemIndex = -1;
        SelectedItem = null;
    }

    /// <summary>
    /// 退出条目选择模式(仅退出, 不同时收起面板 — 用于关闭菜单收起面板)
    /// </summary>
    public void ExitItemSelectionModeOnly()
    {
        // Performs the same three resets as ExitItemSelectionMode and is exposed for callers
        // outside the view model.
        IsItemSelectionMode = false;
        SelectedItemIndex = -1;
        SelectedItem = null;
    }

    /// <summary>
    /// 收起展开的面板
    /// </summary>
    public void CollapsePanel()
    {
        // Nothing happens when the panel is already closed. Item selection is cleared before the
        // event is raised, so listeners see a consistent state.
        if (IsExpanded)
        {
            IsExpanded = false;
            IsItemSelectionMode = false;
            SelectedItemIndex = -1;
            SelectedItem = null;
            ExpandedStateChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// 仅展开面板(不改变底部条展开状态, 保留用户对底部条的折叠偏好)
    /// </summary>
    public void ExpandPanelOnly()
    {
        if (!IsExpanded)
        {
            IsExpanded = true;
            ExpandedStateChanged?.Invoke(true);
        }
    }

    /// <summary>
    /// 重置展开状态
    /// </summary>
    public void ResetExpandState()
    {
        // Unlike CollapsePanel, this raises no ExpandedStateChanged event. It selects the first
        // folder rather than the active one, and with no folders SelectedFolder becomes null and
        // the item list is emptied.
        IsExpanded = false;
        IsItemSelectionMode = false;
        SelectedItemIndex = -1;
        SelectedItem = null;
        SelectedFolderIndex = 0;
        SelectedFolder = Folders.Count > 0 ? Folders[0] : null;
        
        // 刷新文本粘贴标志
        IsTargetTextOnly = _pasteService.IsTargetTextOnly;
    }
    #endregion

    #region Actions

    /// <summary>
    /// 确认选择 (Enter 键)
    /// </summary>
    [RelayCommand]
    private async Task ConfirmSelection()
    {
        // Enter pastes the selected item in item mode. In folder mode it enters a non-empty folder
        // and ignores an empty one.
        if (IsItemSelectionMode && SelectedItem != null)
        {
            await SelectAndPaste(SelectedItem);
        }
        else if (SelectedFolder != null && SelectedFolder.Items.Count > 0)
        {
            // 文件夹模式下按 Enter，进入条目模式
            EnterItemSelectionMode();
        }
    }

    /// <summary>
    /// 选择并粘贴 (混合模式: 文字走InputInjector, 富文本走剪贴板+Ctrl+V)
    /// </summary>
    [RelayCommand]
    private async Task SelectAndPaste(ClipItem? item)
    {
        // A null item, or an item whose thumbnail is still loading, ends the command without any
        // effect.
        if (item == null) return;
        
        // 拦截图片占位符
        if (item.IsLoadingThumbnail) return;

        // 当目标为文本应用 且 条目可转为文本时, 始终纯文本粘贴
        if (IsTargetTextOnly && item.PrimaryType is ClipDataType.Text or ClipDataType.Url or ClipDataType.Files)
        {
            // On this plain-text path, an item with empty text pastes nothing and leaves the
            // window shown. This path never moves, exports or reloads the item.
            if (!string.IsNullOrEmpty(item.TextContent))
            {
                _pasteService.PastePlainText(item);
                if (!_settingsService.Settings.AutoPaste)
                    App.MainWindow?.HideToTray();
            }
            return;
        }

        // All other cases copy and paste the full item, then move, export, optionally hide and
        // reload, in that order.
        _pasteService.CopyAndPaste(item);

        // 粘贴后移到活动文件夹 (仅当开启 MoveToTopOnSelect)
        if (_settingsService.Settings.MoveToTopOnSelect)
            _dataService.MoveClipToActiveFolder(item.Id.ToString());

        // 导出为无序列前缀的副本，确保粘贴后的新顺序能同步回去
        var movedClip = _dataService.GetClipById(item.Id.ToString());
        // The clip is read back by id after the possible move, so the export carries the stored
        // state. A null result skips the export.
        if (movedClip != null)
            _syncService.ExportClip(movedClip);
        
        // 如果设置未开启自动粘贴，则收起面板
        if (!_settingsService.Settings.AutoPaste)
            App.MainWindow?.HideToTray();

        // 刷新列表
        await LoadFoldersAsync();
    }

    /// <summary>
    /// 仅复制（不粘贴）
    /// </summary>
    [RelayCommand]
    private void CopyOnly(ClipItem? item)
    {
        // Copies only: nothing is moved, reloaded or hidden.
        if (item == null) return;
        _pasteService.CopyToClipboard(item);
    }

    /// <summary>
    /// 纯文本粘贴（Shift+Enter）
    /// </summary>
    [RelayCommand]
    private void PastePlainText(ClipItem? item)
    {
        // Unlike SelectAndPaste, this does not check IsTargetTextOnly or whether the text is empty
        // before pasting.
        if (item == null) return;
        _pasteService.PastePlainText(item);
    }

    /// <summary>
    /// 删除条目
    /// </summary>
    [RelayCommand]
    private async Task DeleteItem(ClipItem? item)
    {
        if (item == null) return;
        // 删除的是选中条目时退出条目模式，Enter 不再粘贴已删除的条目
        if (SelectedItem?.Id == item.Id)
            ExitItemSelectionMode();
        // The folder id is captured before the reload, because the reload moves the selection to
        // the active folder.
        var currentFolderId = SelectedFolder?.Id;

        _clipboardService.DeleteClip(item.Id.ToString());

        // 刷新
        await LoadFoldersAsync();

        // 刷新后重新锁定到用户当前查看的文件夹，防止跳到活跃文件夹
        ReselectFolder(currentFolderId);
    }

    /// <summary>
    /// Selects the folder with this id again after LoadFoldersAsync chose the active one; returns
    /// it, or null when no folder has that id.
    /// </summary>
    private ClipFolder? ReselectFolder(ObjectId? folderId)
    {
        // A null id, or an id that is no longer present, leaves the current selection unchanged
        // and returns null.
        var folder = folderId == null ? null : Folders.FirstOrDefault(f => f.Id == folderId);
        if (folder != null)
        {
            SelectedFolder = folder;
            SelectedFolderIndex = Folders.IndexOf(folder);
        }
        return folder;
    }

    /// <summary>
    /// 清空当前文件夹
    /// </summary>
    [RelayCommand]
    private async Task ClearFolderHistoryAsync()
    {
        if (SelectedFolder == null) return;

        // 复制 ID 列表，避免在删除过程中修改集合导致 InvalidOperationException
        var ids = SelectedFolder.Items.Select(i => i.Id).ToList();
        // The id is kept so the cleared folder can be selected again after the reload.
        var currentFolderId = SelectedFolder.Id;
        foreach (var id in ids)
        {
            // Items are deleted one at a time through the clipboard service, the same path that
            // DeleteItem uses.
            _clipboardService.DeleteClip(id.ToString());
        }

        await LoadFoldersAsync();

        // As in DeleteItem, the cleared folder stays in view rather than the active one.
        ReselectFolder(currentFolderId);
    }

    /// <summary>
    /// 清空全部记录（3区）
    /// </summary>
    [RelayCommand]
    private async Task ClearAllHistoryAsync()
    {
        // Stays false when no confirmation is configured, so an unconfirmed clear only clears
        // local data.
        var syncClear = false;

        if (_settingsService.Settings.ConfirmBeforeClear)
        {
            // The dialog-open flag is set before the dialog appears, and the finally block clears
            // it on every exit, including the cancel return.
            if (App.MainWindow is { } mw)
                mw.SetDialogOpen(true);
            try
            {
                var cb = new CheckBox
                {
                    Content = Lang.Get("SettingsDlg_ClearAllDevices"),
                    IsChecked = false,
                    Margin = new Thickness(0, 12, 0, 0)
                };
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock
                {
                    Text = Lang.Get("MainDlg_ClearAllMsg"),
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(cb);

                // Close is the default button, so pressing Enter cancels instead of clearing.
                var dialog = new ContentDialog
                {
                    Title = Lang.Get("MainDlg_ConfirmClear"),
                    Content = panel,
                    PrimaryButtonText = Lang.Get("MainDlg_ClearBtn"),
                    CloseButtonText = Lang.Get("Common_Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = App.MainWindow?.Content?.XamlRoot
                };

                var res = await dialog.ShowAsync();

                // Any result other than the primary button, including closing the dialog, clears
                // nothing.
                if (res != ContentDialogResult.Primary)
                    return;

                syncClear = cb.IsChecked == true;
            }
            finally
            {
                if (App.MainWindow is { } mw2)
                    mw2.SetDialogOpen(false);
            }
        }

        // After the local clear, the code either wipes sync data for every machine or sets
        // SkipRemoteImport and saves it. Saving raises SettingsChanged, which OnSettingsChanged
        // ignores because the signature is unchanged.
        _clipboardService.ClearHistory();
        if (syncClear)
            _syncService.ClearSyncData(clearAllMachinesClips: true);
        else
        {
            _settingsService.Settings.Sync.SkipRemoteImport = true;
            _settingsService.Save(notify: true);
        }
        await LoadFoldersAsync();
    }

    /// <summary>
    /// 刷新
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadFoldersAsync();
    }

    /// <summary>
    /// 切换搜索框显示
    /// </summary>
    [RelayCommand]
    private void ToggleSearch()
    {
        // Hiding the search box also empties SearchText, so showing it again starts with no
        // filter.
        IsSearchVisible = !IsSearchVisible;
        if (!IsSearchVisible)
        {
            SearchText = string.Empty;
        }
    }

    /// <summary>
    /// 重命名文件夹
    /// </summary>
    [RelayCommand]
    private void RenameFolder(ClipFolder folder)
    {
    }

    /// <summary>
    /// 重命名文件夹 (UI 层调用)
    /// </summary>
    public void UpdateFolderName(ClipFolder folder, string newName)
    {
        // The folder object is renamed in place and then stored. No reload follows, so bound views
        // update only through the object itself.
        folder.Name = newName;
        _dataService.UpdateClipFolder(folder);
    }

    /// <summary>
    /// 切换当前活动文件夹
    /// </summary>
    [RelayCommand]
    private void SwitchActiveFolder(ClipFolder folder)
    {
        if (folder == null) return;
        
        // The active flag is stored first, and the local flags are then set to match without a
        // full reload.
        _dataService.SetActiveClipFolder(folder.Id.ToString());
        
        // 更新内存状态
        foreach (var f in Folders)
        {
            // Exactly the folder with the matching Id ends up active in memory.
            f.IsActive = (f.Id == folder.Id);
        }
        
        // 切换显示
        SelectedFolder = folder;
        SelectedFolderIndex = Folders.IndexOf(folder);
    }

    #endregion

    /// <summary>
    /// Removes the same three handlers that the constructor attached, before the base cleanup.
    /// </summary>
    public override void Cleanup()
    {
        _clipboardService.ClipboardChanged -= OnClipboardChanged;
        _syncService.ClipImported -= OnClipImported;
        _settingsService.SettingsChanged -= OnSettingsChanged;
        base.Cleanup();
    }
}
