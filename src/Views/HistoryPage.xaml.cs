/*
 * Shows clipboard history as a folder list and an item list, both bound to the collections of one
 * MainViewModel instance. Key presses from either list, or passed in by the main window, go
 * through HandleKey, which turns arrows, Enter, Escape and digits into ViewModel commands. From
 * OnNavigatedTo until OnNavigatedFrom the page listens to ViewModel change events and copies them
 * into list selection, the empty and text-only indicators, and the right panel together with the
 * main window width. ResetUIState runs after InitializeAsync on Loaded and again from
 * ResetForNewSession. Digit keys are buffered in _firstDigit with a one-shot timer so two quick
 * digits form one row number.
 */
using System.ComponentModel;
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using Windows.UI.Core;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using VirtualKey = Windows.System.VirtualKey;

namespace Copyra.Views;

/// <summary>
/// 剪贴板历史页面：左侧文件夹列表，右侧展开当前文件夹的条目
/// </summary>
public sealed partial class HistoryPage : Page
{
    /// <summary>
    /// One-shot timer that commits a lone first digit once the double-digit interval has passed.
    /// </summary>
    private readonly DispatcherQueueTimer _digitTimer;
    /// <summary>
    /// Pending first digit, or -1 when none is waiting. The timer and HandleDigit both treat -1 as
    /// "nothing buffered".
    /// </summary>
    private int _firstDigit = -1;
    /// <summary>
    /// Time the pending digit was typed. HandleDigit compares it against the interval, so a late
    /// second digit starts a new number instead of joining the old one.
    /// </summary>
    private DateTime _firstDigitTime = DateTime.MinValue;

    public MainViewModel ViewModel { get; }

    public HistoryPage()
    {
        ViewModel = App.GetService<MainViewModel>();
        InitializeComponent();

        // The lists show the ViewModel's collections directly, so items follow those collections.
        // Selection is not bound and is pushed separately by SyncSelection.
        FolderListView.ItemsSource = ViewModel.Folders;
        ItemListView.ItemsSource = ViewModel.SelectedFolderItems;
        FolderListView.ItemClick += FolderListView_ItemClick;
        ItemListView.ItemClick += ItemListView_ItemClick;
        // 方向键、回车和数字在列表自己处理之前交给 ViewModel
        FolderListView.PreviewKeyDown += ListView_PreviewKeyDown;
        ItemListView.PreviewKeyDown += ListView_PreviewKeyDown;
        RefreshButton.Command = ViewModel.RefreshCommand;
        ClearAllButton.Command = ViewModel.ClearAllHistoryCommand;

        // 第一个数字后等待第二个数字，超时则按单个数字选择
        _digitTimer = DispatcherQueue.CreateTimer();
        // Non-repeating, so each buffered digit produces at most one Tick. HandleDigit re-arms the
        // timer for every new first digit.
        _digitTimer.IsRepeating = false;
        _digitTimer.Tick += (_, _) =>
        {
            // A completed pair or ResetUIState has already set _firstDigit to -1, so a late Tick
            // does nothing. The digit is cleared before picking so it cannot be paired again.
            if (_firstDigit >= 0)
            {
                var digit = _firstDigit;
                _firstDigit = -1;
                PickItemByNumber(digit);
            }
        };

        Loaded += OnLoaded;
        ApplyLocalization();
        // The handler is kept in a local so Unloaded can remove the same delegate. TryEnqueue runs
        // ApplyLocalization on this page's dispatcher whichever thread raises the event.
        PropertyChangedEventHandler onLanguageChanged = (_, _) => DispatcherQueue.TryEnqueue(ApplyLocalization);
        Lang.Current.PropertyChanged += onLanguageChanged;
        Unloaded += (_, _) => Lang.Current.PropertyChanged -= onLanguageChanged;
    }

    /// <summary>
    /// Re-reads every localized string on the page. It runs once from the constructor and again
    /// after each language change.
    /// </summary>
    private void ApplyLocalization()
    {
        HistoryTitleText.Text = Lang.Get("History_Title");
        ToolTipService.SetToolTip(RefreshButton, Lang.Get("History_Refresh"));
        ToolTipService.SetToolTip(ClearAllButton, Lang.Get("History_ClearAll"));
        EmptyFolderText.Text = Lang.Get("History_EmptyFolder");
        EmptyFolderHintText.Text = Lang.Get("History_EmptyFolderHint");
        TextOnlyWarningText.Text = Lang.Get("History_TextOnlyWarning");
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Paired with the removals in OnNavigatedFrom. Entering the page twice without leaving it
        // would attach each handler twice.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.ExpandedStateChanged += OnExpandedStateChanged;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // ViewModel 是单例，离开页面后不再响应它的事件
        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.ExpandedStateChanged -= OnExpandedStateChanged;
        // Drops a pending single-digit pick so it cannot fire after the page has been left.
        _digitTimer.Stop();
    }

    /// <summary>
    /// The reset waits for InitializeAsync, so selection and empty state are read from initialized
    /// data.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.InitializeAsync();
        ResetUIState();
    }

    /// <summary>
    /// 窗口重新显示时由 MainWindow 调用
    /// </summary>
    public void ResetForNewSession()
    {
        ResetUIState();
    }

    /// <summary>
    /// Clears any buffered digit and resets the expand state in the ViewModel. It then collapses
    /// the panel itself and refreshes the empty, text-only and selection views from the ViewModel,
    /// in that order.
    /// </summary>
    private void ResetUIState()
    {
        _firstDigit = -1;
        ViewModel.ResetExpandState();
        // ResetExpandState 不触发 ExpandedStateChanged，面板在这里收起
        CollapsePanel();
        UpdateEmptyState();
        UpdateTextOnlyState();
        SyncSelection();
    }

    /// <summary>
    /// 从左侧导航按 → 进入页面
    /// </summary>
    public void EnterFromNavigation()
    {
        // Focusing the folder list makes its PreviewKeyDown receive the following keys.
        FolderListView.Focus(FocusState.Programmatic);
        App.MainWindow?.SetNavigationLevel(1);
    }

    /// <summary>
    /// 由 MainWindow 调用，处理焦点不在列表中时的 ← →
    /// </summary>
    public void HandleKeyFromWindow(VirtualKey key)
    {
        HandleKey(key);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four property names matter to the page. Any other change notification is
        // ignored.
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedFolder):
            case nameof(MainViewModel.SelectedItem):
                SyncSelection();
                break;
            case nameof(MainViewModel.IsSelectedFolderEmpty):
                UpdateEmptyState();
                break;
            case nameof(MainViewModel.IsTargetTextOnly):
                UpdateTextOnlyState();
                break;
        }
    }

    private void SyncSelection()
    {
        // Both lists take their selection from the ViewModel. Scrolling happens only when an item
        // exists, so a null SelectedItem just clears the item list's selection.
        FolderListView.SelectedItem = ViewModel.SelectedFolder;
        ItemListView.SelectedItem = ViewModel.SelectedItem;
        if (ViewModel.SelectedItem != null)
            ItemListView.ScrollIntoView(ViewModel.SelectedItem);
    }

    private void UpdateEmptyState()
    {
        EmptyFolderPanel.Visibility = ViewModel.IsSelectedFolderEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateTextOnlyState()
    {
        // Only rows that already have a container are updated. ContainerFromIndex gives nothing
        // for unrealized rows, so the pattern fails and those indexes are skipped.
        TextOnlyWarningText.Visibility = ViewModel.IsTargetTextOnly ? Visibility.Visible : Visibility.Collapsed;
        // 已生成的行重新计算变暗状态
        for (int i = 0; i < ViewModel.SelectedFolderItems.Count; i++)
        {
            // Reaches the row's view object through the Tag of the item template's root Grid.
            if (ItemListView.ContainerFromIndex(i) is ListViewItem { ContentTemplateRoot: Grid { Tag: ItemRowView view } })
                UpdateItemRow(view);
        }
    }

    private void OnExpandedStateChanged(bool isExpanded)
    {
        if (isExpanded)
            ExpandPanel();
        else
            CollapsePanel();
    }

    private void ExpandPanel()
    {
        RightPanelBorder.Visibility = Visibility.Visible;
        if (App.MainWindow is { } mainWindow)
        {
            // 32 为页面左右各 16 的内边距
            var width = mainWindow.NavPaneWidth + mainWindow.FolderListWidth + mainWindow.RightPanelWidth + 32;
            // Width example: nav 48 + folders 200 + panel 320 + 32 = 600. The int cast drops any
            // fraction.
            mainWindow.SetExpandedMode(true, (int)width);
        }
    }

    /// <summary>
    /// Focus moves only while the panel is still visible. Collapsing an already collapsed panel
    /// therefore leaves focus where it is.
    /// </summary>
    private void CollapsePanel()
    {
        // 条目列表隐藏前把焦点留在文件夹列表，按键仍由本页处理
        if (RightPanelBorder.Visibility == Visibility.Visible)
            FolderListView.Focus(FocusState.Programmatic);
        RightPanelBorder.Visibility = Visibility.Collapsed;
        App.MainWindow?.SetExpandedMode(false);
    }

    private void FolderListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ClipFolder folder) return;
        // Leaves item mode first, then selects the folder and expands the panel without entering
        // item selection.
        ViewModel.ExitItemSelectionModeOnly();
        SelectFolder(folder);
        ViewModel.ExpandPanelOnly();
    }

    private void ItemListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        ViewModel.SelectAndPasteCommand.Execute(e.ClickedItem as ClipItem);
    }

    private void SelectFolder(ClipFolder folder)
    {
        ViewModel.SelectedFolder = folder;
        // Keeps the index in step with the folder. IndexOf gives -1 if the folder is not in
        // Folders.
        ViewModel.SelectedFolderIndex = ViewModel.Folders.IndexOf(folder);
    }

    /// <summary>
    /// 清空文件夹：ViewModel 清空的是当前选中的文件夹，所以先选中它
    /// </summary>
    private void ClearFolder(ClipFolder? folder)
    {
        if (folder == null) return;
        ViewModel.ExitItemSelectionModeOnly();
        SelectFolder(folder);
        // The command receives null and acts on the folder just selected, which is why
        // SelectFolder must run first.
        ViewModel.ClearFolderHistoryCommand.Execute(null);
    }

    private void ListView_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys that HandleKey does not consume stay unhandled and reach the list's own handling.
        if (HandleKey(e.Key))
            e.Handled = true;
    }

    private bool HandleKey(VirtualKey key)
    {
        // Returns true when the key was consumed, which tells the preview handler to mark the
        // event handled.
        switch (key)
        {
            case VirtualKey.Up:
                ViewModel.MoveUpCommand.Execute(null);
                return true;
            case VirtualKey.Down:
                ViewModel.MoveDownCommand.Execute(null);
                return true;
            case VirtualKey.Right:
                ViewModel.MoveRightCommand.Execute(null);
                return true;
            case VirtualKey.Left:
            case VirtualKey.Escape:
                // 条目模式 → 文件夹；展开的面板 → 收起；否则回到左侧导航
                if (ViewModel.IsItemSelectionMode)
                    ViewModel.MoveLeftCommand.Execute(null);
                else if (ViewModel.IsExpanded)
                    ViewModel.CollapsePanel();
                else
                    App.MainWindow?.ReturnToNavViewLevel();
                // Left and Escape step back one level per press: item mode, then the expanded
                // panel, then navigation.
                return true;
            case VirtualKey.Enter:
                // Shift is read at the moment Enter is handled. Shift+Enter pastes SelectedItem as
                // plain text; plain Enter confirms the selection.
                var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift);
                if (shift.HasFlag(CoreVirtualKeyStates.Down))
                    ViewModel.PastePlainTextCommand.Execute(ViewModel.SelectedItem);
                else
                    ViewModel.ConfirmSelectionCommand.Execute(null);
                return true;
            case VirtualKey.Home:
            case VirtualKey.End:
            case VirtualKey.PageUp:
            case VirtualKey.PageDown:
                // ViewModel 没有这些移动，吞掉以免列表自己的选中与 ViewModel 不一致
                return true;
        }

        // Top-row and numpad digits both map to 0–9. Any other key returns false and is left
        // alone.
        var digit = KeyToDigit(key);
        if (digit < 0)
            return false;
        HandleDigit(digit);
        return true;
    }

    /// <summary>
    /// 两个数字在 DoubleDigitInputInterval 内连续输入时合成两位数
    /// </summary>
    private void HandleDigit(int digit)
    {
        var settings = App.GetService<ISettingsService>().Settings;
        // Keeps the setting within 100–1000 ms, e.g. 50 becomes 100 and 5000 becomes 1000.
        var intervalMs = Math.Clamp(settings.DoubleDigitInputInterval, 100, 1000);
        var now = DateTime.Now;
        _digitTimer.Stop();

        // Example: press 1, then 2 within the interval, and row 12 is picked. If 2 arrives late,
        // it replaces 1 as the new pending digit.
        if (_firstDigit >= 0 && (now - _firstDigitTime).TotalMilliseconds <= intervalMs)
        {
            var number = _firstDigit * 10 + digit;
            _firstDigit = -1;
            PickItemByNumber(number);
            return;
        }

        _firstDigit = digit;
        _firstDigitTime = now;
        // The timer restarts from zero for each new first digit, so the lone digit commits one
        // full interval after it was typed.
        _digitTimer.Interval = TimeSpan.FromMilliseconds(intervalMs);
        _digitTimer.Start();
    }

    /// <summary>
    /// 按行号选中条目（与列表显示的编号一致），AutoPasteOnNumberKey 开启时直接粘贴
    /// </summary>
    private void PickItemByNumber(int number)
    {
        // With numbering from 1: 1→index 0, 12→11, and a lone 0→9. With numbering from 0 the
        // number is the index, e.g. typing 0 then 5 gives 5.
        var settings = App.GetService<ISettingsService>().Settings;
        // 从 1 开始编号时，单独的 0 表示第 10 条
        var index = settings.NumbersStartFromZero ? number : (number == 0 ? 9 : number - 1);
        // An out-of-range number changes nothing, including item mode and the panel.
        if (index < 0 || index >= ViewModel.SelectedFolderItems.Count)
            return;

        var item = ViewModel.SelectedFolderItems[index];
        // Enters item mode and sets the index and item before expanding, so the panel opens on the
        // picked row. The paste only happens when the setting is on.
        ViewModel.IsItemSelectionMode = true;
        ViewModel.SelectedItemIndex = index;
        ViewModel.SelectedItem = item;
        ViewModel.ExpandPanelOnly();
        if (settings.AutoPasteOnNumberKey)
            ViewModel.SelectAndPasteCommand.Execute(item);
    }

    /// <summary>
    /// Relies on each digit range being contiguous in VirtualKey, so subtracting Number0 or
    /// NumberPad0 yields the digit value.
    /// </summary>
    private static int KeyToDigit(VirtualKey key) => key switch
    {
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => key - VirtualKey.Number0,
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => key - VirtualKey.NumberPad0,
        _ => -1
    };
}
