/*
 * Handles the snippet page's keyboard, click, context-menu and drag events, and moves the user
 * between the window's navigation menu, the folder list (level 1) and the snippet list in the
 * right panel (level 2). The private flag _isSnippetSelectionMode records whether the snippet
 * panel is open. The arrow-key, Escape and folder-click handlers change that flag together with
 * ViewModel calls, then report the new level through App.MainWindow. Expanding or collapsing the
 * panel sets the right border's size and asks the main window to grow or shrink to match. Finished
 * drags save the new order through IDataService and renumber the visible rows, while use and edit
 * actions branch on SnippetType, and image, file and folder snippets are blocked when the target
 * accepts only text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using VirtualKey = Windows.System.VirtualKey;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
namespace Copyra.Views;
public sealed partial class SnippetPage : Page
{
    /// <summary>
    /// 处理从 MainWindow 转发的键盘键
    /// 当用户在任何位置按下方向键时被调用
    /// </summary>
    public void HandleKeyFromWindow(VirtualKey key)
    {
        // Focus is read once, before the switch, so each branch acts on where focus was when the
        // key arrived, not on any focus move a branch makes.
        bool isFolderListFocused = IsFocusWithin(FolderListView);
        bool isSnippetListFocused = IsFocusWithin(SnippetListView);

        // Only Left and Right are handled; any other key does nothing here.
        switch (key)
        {
            case VirtualKey.Left:
                // 左方向键：返回上一级
                HandleLeftKey(isFolderListFocused, isSnippetListFocused);
                break;

            case VirtualKey.Right:
                // 右方向键：文件夹列表 → 片段选择面板
                if (!_isSnippetSelectionMode)
                {
                    // 从文件夹树进入片段选择
                    SyncFolderSelection();
                    // SyncFolderSelection runs first so LoadSnippets reads the folder highlighted
                    // in the list; if nothing is highlighted and Folders is empty, SelectedFolder
                    // keeps its previous value.
                    ViewModel.LoadSnippets();
                    EnterSnippetSelectionMode();
                }
                else if (_isSnippetSelectionMode && !isSnippetListFocused)
                {
                    // 在文件夹列表时按右键，切换到片段列表
                    SnippetListView.Focus(FocusState.Keyboard);
                    
                    // 通知 MainWindow 更新导航级别
                    App.MainWindow?.SetNavigationLevel(2);
                }
                break;
        }
    }

    /// <summary>
    /// 处理左方向键的逻辑
    /// </summary>
    private void HandleLeftKey(bool isFolderListFocused, bool isSnippetListFocused)
    {
        // When neither list has focus, no branch matches and Left is ignored.
        if (isSnippetListFocused && _isSnippetSelectionMode)
        {
            // 片段列表获得焦点 + 片段选择模式激活 → 收起面板回到文件夹列表
            _isSnippetSelectionMode = false;
            ViewModel.CollapsePanel();
            // Focus returns to the folder list with the mode now off, so a second Left press
            // reaches the last branch and leaves the page.
            FolderListView.Focus(FocusState.Programmatic);
            
            App.MainWindow?.SetNavigationLevel(1);
        }
        else if (isFolderListFocused && _isSnippetSelectionMode)
        {
            // 文件夹树获得焦点 + 片段选择模式激活 → 收起面板
            // （警示：在片段列表时按左应该回到文件夹列表，而不是继续收起）
            _isSnippetSelectionMode = false;
            // Focus is not moved here because it is already inside the folder list.
            ViewModel.CollapsePanel();
            
            App.MainWindow?.SetNavigationLevel(1);
        }
        else if (isFolderListFocused && !_isSnippetSelectionMode)
        {
            // 文件夹树获得焦点 + 片段选择模式未激活 → 返回左侧菜单
            ReturnToNavigationView();
        }
    }

    /// <summary>
    /// 同步文件夹列表的选中状态到 ViewModel
    /// </summary>
    private void SyncFolderSelection()
    {
        // The list's highlighted item takes priority over the ViewModel; the fallback to index 0
        // only happens when nothing is highlighted.
        if (FolderListView.SelectedItem is SnippetFolder item)
        {
            // 设置 ViewModel.SelectedFolder 以触发搜索
            ViewModel.SelectedFolder = item;
        }
        else if (ViewModel.Folders.Count > 0)
        {
            // 如果没有选中，选中第一个
            ViewModel.SelectedFolder = ViewModel.Folders[0];
            // Setting SelectedIndex keeps the visible highlight in step with SelectedFolder, so a
            // later sync reads the same folder.
            FolderListView.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// 响应面板展开状态变化
    /// </summary>
    private void OnExpandedStateChanged(bool isExpanded)
    {
        if (isExpanded)
        {
            ExpandPanel();
        }
        else
        {
            CollapsePanel();
        }
    }

    /// <summary>
    /// 展开面板 - 动态展开到基于搜索到的图标尺寸计算的宽度
    /// </summary>
    private void ExpandPanel()
    {
        // 根据当前显示的文件夹图标和片段图标计算最优宽度
        CalculateOptimalWidths();
        
        // CalculateOptimalWidths must run first because this width, and the sizes
        // RequestWindowResize reads, come from the fields it fills.
        RightPanelBorder.Width = _dynamicRightPanelWidth;
        RightPanelBorder.Visibility = Visibility.Visible;
        // 请求主窗口增加宽度
        RequestWindowResize(true);
    }
    
    /// <summary>
    /// 折叠面板 - 隐藏片段面板，恢复原始宽度
    /// </summary>
    private void CollapsePanel()
    {
        // The width is zeroed as well as hidden, so the border takes no layout space until
        // ExpandPanel sets it again.
        RightPanelBorder.Width = 0;
        RightPanelBorder.Visibility = Visibility.Collapsed;
        // 请求主窗口恢复宽度
        RequestWindowResize(false);
    }

    /// <summary>
    /// 请求主窗口调整大小
    /// </summary>
    private void RequestWindowResize(bool expanded)
    {
        MainWindow mainWindow = App.MainWindow;
        if (mainWindow != null)
        {
            if (expanded)
            {
                // 基于搜索到的图标尺寸动态计算总宽度
                double totalWidth = mainWindow.NavPaneWidth + _dynamicFolderListWidth + _dynamicRightPanelWidth + 32;
                // The total is the nav pane plus both dynamic widths plus a fixed 32, truncated to
                // int; for example, 48 + 220.6 + 360 + 32 = 660.6, which is passed as 660.
                mainWindow.SetExpandedMode(true, (int)totalWidth, (int)_dynamicRightPanelHeight);
            }
            else
            {
                // Collapsing passes no size, so the width to restore is left to SetExpandedMode.
                mainWindow.SetExpandedMode(false);
            }
        }
    }

    /// <summary>
    /// 处理 ESC 键 - 返回上一级
    /// </summary>
    private void HandleEscapeKey()
    {
        // Escape works from either list: with the panel open it always closes it and puts focus on
        // the folder list, and otherwise it leaves the page.
        if (_isSnippetSelectionMode)
        {
            // 收起片段面板，返回文件夹列表
            _isSnippetSelectionMode = false;
            ViewModel.CollapsePanel();
            FolderListView.Focus(FocusState.Programmatic);
            
            App.MainWindow?.SetNavigationLevel(1);
        }
        else
        {
            // 返回左侧菜单
            ReturnToNavigationView();
        }
    }

    /// <summary>
    /// 返回左侧菜单
    /// </summary>
    private void ReturnToNavigationView()
    {
        // 获取 MainWindow 并返回导航级别 0
        App.MainWindow?.ReturnToNavViewLevel();
    }

    /// <summary>
    /// 文件夹列表项点击事件
    /// </summary>
    private void FolderListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        try
        {
            if (e.ClickedItem is SnippetFolder folder)
            {
                // 如果点击的是当前已选中的文件夹且处于选择模式，忽略（防止双重触发）
                if (ViewModel.SelectedFolder?.Id == folder.Id && _isSnippetSelectionMode)
                {
                    return;
                }
                
                ViewModel.SelectedFolder = folder;
                // With the panel closed, only EnterSnippetSelectionMode runs; with it open,
                // LoadSnippets refreshes the panel for the newly chosen folder.
                if (!_isSnippetSelectionMode)
                {
                    EnterSnippetSelectionMode();
                }
                else
                {
                    ViewModel.LoadSnippets();
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
    /// <summary>
    /// 片段列表项点击事件
    /// </summary>
    private void SnippetListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        try
        {
            if (e.ClickedItem is SnippetItem snippet)
            {
                // 如果当前目标是纯文本输入框，且片段是图片/文件/文件夹类型，则忽略点击（无法粘贴）
                if (ViewModel.IsTargetTextOnly && 
                    (snippet.SnippetType == SnippetType.Image || 
                     snippet.SnippetType == SnippetType.File || 
                     snippet.SnippetType == SnippetType.Folder))
                {
                    return;
                }

                // 防止重复点击：暂时禁用 ListView
                ListView? listView = sender as ListView;
                // The finally block re-enables the list even if the command throws; a sender that
                // is not a ListView runs the command without this guard.
                if (listView != null)
                {
                    listView.IsEnabled = false;
                    try
                    {
                        ViewModel.UseSnippetCommand.Execute(snippet);
                    }
                    finally
                    {
                        listView.IsEnabled = true;
                    }
                }
                else
                {
                    ViewModel.UseSnippetCommand.Execute(snippet);
                }
            }
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// The folder row's context menu supplies the folder as the item's DataContext, and the handler
    /// selects that folder and opens the panel before adding. Awaiting Task.Delay yields the UI
    /// thread for 150 ms, so UI work queued by opening the panel can run before AddSnippet.
    /// </summary>
    private async void CtxAddTextSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuFlyoutItem menuItem)
            {
                return;
            }
            if (menuItem.DataContext is not SnippetFolder folder)
            {
                return;
            }
            ViewModel.SelectedFolder = folder;
            EnterSnippetSelectionMode();
            await Task.Delay(150);
            await AddSnippet(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Follows the same select, open and wait sequence as the text variant, ending in
    /// AddImageSnippet.
    /// </summary>
    private async void CtxAddImageSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuFlyoutItem menuItem)
            {
                return;
            }
            if (menuItem.DataContext is not SnippetFolder folder)
            {
                return;
            }
            ViewModel.SelectedFolder = folder;
            EnterSnippetSelectionMode();
            await Task.Delay(150);
            await AddImageSnippet(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Follows the same sequence, ending in AddFileSnippetAsync.
    /// </summary>
    private async void CtxAddFileSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuFlyoutItem menuItem)
            {
                return;
            }
            if (menuItem.DataContext is not SnippetFolder folder)
            {
                return;
            }
            ViewModel.SelectedFolder = folder;
            EnterSnippetSelectionMode();
            await Task.Delay(150);
            await AddFileSnippetAsync(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Follows the same sequence, ending in AddFolderSnippetAsync.
    /// </summary>
    private async void CtxAddFolderSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuFlyoutItem menuItem)
                return;
            if (menuItem.DataContext is not SnippetFolder folder)
                return;
            ViewModel.SelectedFolder = folder;
            EnterSnippetSelectionMode();
            await Task.Delay(150);
            await AddFolderSnippetAsync(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    private void FolderListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        try
        {
            // Folders is read after the drag has finished, so its current order, as Id strings, is
            // what ReorderFolders receives.
            List<string> folderIds = ViewModel.Folders.Select(f => f.Id.ToString()).ToList();
            App.GetService<IDataService>().ReorderFolders(folderIds);
            // Row numbers are written straight into the realized containers, so they are refreshed
            // here by hand after a reorder.
            RefreshFolderNumberLabels();
        }
        catch (Exception ex)
        {
        }
    }
    private void RefreshFolderNumberLabels()
    {
        // Labels are 1-based, so the row at index 0 shows "1". Containers that ContainerFromIndex
        // does not return, such as unrealized rows, are skipped and keep their old text.
        for (int i = 0; i < ViewModel.Folders.Count; i++)
        {
            ListViewItem? container = FolderListView.ContainerFromIndex(i) as ListViewItem;
            if (container == null)
            {
                continue;
            }
            Grid? grid = container.ContentTemplateRoot as Grid;
            TextBlock? numberText = grid?.FindName("FolderNumberText") as TextBlock;
            if (numberText != null)
            {
                numberText.Text = (i + 1).ToString();
            }
        }
    }
    private void SnippetListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        try
        {
            // Without a selected folder there is no target for ReorderSnippets, so the new order
            // is not saved.
            if (ViewModel.SelectedFolder == null)
            {
                return;
            }
            List<string> snippetIds = ViewModel.Snippets.Select(s => s.Id.ToString()).ToList();
            App.GetService<IDataService>().ReorderSnippets(
                ViewModel.SelectedFolder.Id.ToString(),
                snippetIds
            );
            // Copies the reordered list back into the folder so its in-memory Snippets match the
            // order just saved.
            ViewModel.SelectedFolder.Snippets = ViewModel.Snippets.ToList();
            RefreshSnippetNumberLabels();
        }
        catch (Exception ex)
        {
        }
    }
    private void RefreshSnippetNumberLabels()
    {
        for (int i = 0; i < ViewModel.Snippets.Count; i++)
        {
            ListViewItem? container = SnippetListView.ContainerFromIndex(i) as ListViewItem;
            if (container == null)
            {
                continue;
            }
            Grid? grid = container.ContentTemplateRoot as Grid;
            TextBlock? numberText = grid?.FindName("SnippetNumberText") as TextBlock;
            if (numberText != null)
            {
                numberText.Text = (i + 1).ToString();
            }
        }
    }
    /// <summary>
    /// Applies the same text-only rule as the click guards: when IsTargetTextOnly is set, image,
    /// file and folder rows are dimmed to 0.4 with a tooltip, and every other row is reset to 1.0
    /// with the tooltip cleared. The reset matters because a realized row can still carry the
    /// dimmed state from an earlier target.
    /// </summary>
    private void RefreshSnippetDisabledState()
    {
        for (int i = 0; i < ViewModel.Snippets.Count; i++)
        {
            ListViewItem? container = SnippetListView.ContainerFromIndex(i) as ListViewItem;
            if (container == null)
            {
                continue;
            }

            Grid? grid = container.ContentTemplateRoot as Grid;
            if (grid == null)
            {
                continue;
            }

            // Index i is used for both the container and the Snippets entry, which relies on the
            // list's rows matching the collection order.
            SnippetItem snippet = ViewModel.Snippets[i];
            bool isDisabled = ViewModel.IsTargetTextOnly &&
                             (snippet.SnippetType == SnippetType.Image ||
                              snippet.SnippetType == SnippetType.File ||
                              snippet.SnippetType == SnippetType.Folder);

            if (isDisabled)
            {
                grid.Opacity = 0.4;
                ToolTipService.SetToolTip(container, "当前输入框仅支持文本粘贴");
            }
            else
            {
                grid.Opacity = 1.0;
                ToolTipService.SetToolTip(container, null);
            }
        }
    }
    private void UseSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem)
        {
            return;
        }
        if (menuItem.DataContext is not SnippetItem snippet)
        {
            return;
        }

        // 阻止纯文本输入框使用图片/文件/文件夹片段
        if (ViewModel.IsTargetTextOnly &&
            (snippet.SnippetType == SnippetType.Image ||
             snippet.SnippetType == SnippetType.File ||
             snippet.SnippetType == SnippetType.Folder))
        {
            return;
        }

        ViewModel.UseSnippetCommand.Execute(snippet);
    }
    private void CopySnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem)
        {
            return;
        }
        if (menuItem.DataContext is not SnippetItem snippet)
        {
            return;
        }
        // Copying has no text-only check, so every snippet type can be copied.
        ViewModel.CopySnippetCommand.Execute(snippet);
    }
    private async void EditSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not MenuFlyoutItem menuItem)
            {
                return;
            }
            if (menuItem.DataContext is not SnippetItem snippet)
            {
                return;
            }
            await ShowEditSnippetDialogAsync(snippet);
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddTextSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AddSnippet(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddImageSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AddImageSnippet(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddFileSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AddFileSnippetAsync(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddFolderSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await AddFolderSnippetAsync(sender, e);
        }
        catch (Exception ex)
        {
        }
    }
    private async Task ShowEditSnippetDialogAsync(SnippetItem snippet)
    {
        // Any type other than Image, File or Folder goes to the text editor.
        if (snippet.SnippetType == SnippetType.Image)
        {
            await EditImageSnippetAsync(snippet);
        }
        else if (snippet.SnippetType == SnippetType.File)
        {
            await EditFileSnippetAsync(snippet);
        }
        else if (snippet.SnippetType == SnippetType.Folder)
        {
            await EditFolderSnippetAsync(snippet);
        }
        else
        {
            await EditTextSnippetAsync(snippet);
        }
    }
    private void SnippetListView_DragItemsStarting(object sender, DragItemsStartingEventArgs args)
    {
        if (args.Items.Count == 0)
        {
            return;
        }
        // Only the first dragged item is packaged, so a drag of several items carries a single
        // snippet.
        if (args.Items[0] is not SnippetItem snippet)
        {
            return;
        }
        // The snippet is identified by a "snippet:" prefix plus its Id. SnippetRow_Drop parses
        // exactly this format, so both sides must change together.
        args.Data.SetText($"snippet:{snippet.Id}");
        // Move must match the AcceptedOperation that FolderListItem_DragOver sets, or the folder
        // row would not accept the drop.
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }
    private void FolderListItem_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
    }
    private void FolderListItem_DragOver(object sender, DragEventArgs e)
    {
        // Any text payload is accepted here, not only "snippet:" ones; checking the format is left
        // to the drop handler.
        if (!e.DataView.Contains(StandardDataFormats.Text))
        {
            return;
        }
        e.AcceptedOperation = DataPackageOperation.Move;
        e.DragUIOverride.Caption = "移动到此文件夹";
        e.DragUIOverride.IsGlyphVisible = true;
        if (sender is Grid grid)
        {
            grid.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            grid.Opacity = 0.85;
        }
        // Marking the event handled stops it from bubbling to parent elements, which could
        // otherwise overwrite the accepted operation and caption.
        e.Handled = true;
    }
    private void FolderListItem_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Grid grid)
        {
            // The row is reset to a transparent brush and full opacity rather than to whatever
            // background it had before the drag.
            grid.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            grid.Opacity = 1.0;
        }
    }
}
