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
using Windows.System;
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
        // Focus is read once before any handling, because the branches below move focus
        // themselves.
        bool isFolderListFocused = IsFocusWithin(FolderListView);
        bool isSnippetListFocused = IsFocusWithin(SnippetListView);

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
                    ViewModel.LoadSnippets();
                    EnterSnippetSelectionMode();
                }
                else if (_isSnippetSelectionMode && !isSnippetListFocused)
                {
                    // 在文件夹列表时按右键，切换到片段列表
                    SnippetListView.Focus(FocusState.Keyboard);
                    
                    // 通知 MainWindow 更新导航级别
                    MainWindow mainWindow = App.MainWindow;
                    mainWindow?.SetNavigationLevel(2);
                }
                break;
        }
    }

    /// <summary>
    /// 处理左方向键的逻辑
    /// </summary>
    private void HandleLeftKey(bool isFolderListFocused, bool isSnippetListFocused)
    {
        // Focus in the snippet list returns focus to the folder list. Focus in the folder list
        // only collapses the panel. With neither focused, Left does nothing.
        if (isSnippetListFocused && _isSnippetSelectionMode)
        {
            // 片段列表获得焦点 + 片段选择模式激活 → 收起面板回到文件夹列表
            _isSnippetSelectionMode = false;
            ViewModel.CollapsePanel();
            FolderListView.Focus(FocusState.Programmatic);
            
            MainWindow mainWindow = App.MainWindow;
            mainWindow?.SetNavigationLevel(1);
        }
        else if (isFolderListFocused && _isSnippetSelectionMode)
        {
            // 文件夹树获得焦点 + 片段选择模式激活 → 收起面板
            // （警示：在片段列表时按左应该回到文件夹列表，而不是继续收起）
            _isSnippetSelectionMode = false;
            ViewModel.CollapsePanel();
            
            MainWindow mainWindow = App.MainWindow;
            mainWindow?.SetNavigationLevel(1);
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
        // With nothing selected, the first folder is chosen. An empty folder list leaves the
        // selection unchanged.
        if (FolderListView.SelectedItem is SnippetFolder item)
        {
            // 设置 ViewModel.SelectedFolder 以触发搜索
            ViewModel.SelectedFolder = item;
        }
        else if (ViewModel.Folders.Count > 0)
        {
            // 如果没有选中，选中第一个
            ViewModel.SelectedFolder = ViewModel.Folders[0];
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
        
        // CalculateOptimalWidths must run first, because the panel width and the window resize
        // below both read its computed values.
        RightPanelBorder.Width = _dynamicRightPanelWidth;
        RightPanelBorder.Visibility = Visibility.Visible;
        MainWindow mainWindow = App.MainWindow; // 获取主窗口引用
        // 请求主窗口增加宽度
        RequestWindowResize(true);
    }
    
    /// <summary>
    /// 折叠面板 - 隐藏片段面板，恢复原始宽度
    /// </summary>
    private void CollapsePanel()
    {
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
                mainWindow.SetExpandedMode(true, (int)totalWidth, (int)_dynamicRightPanelHeight);
            }
            else
            {
                mainWindow.SetExpandedMode(false);
            }
        }
    }

    /// <summary>
    /// 处理 ESC 键 - 返回上一级
    /// </summary>
    private void HandleEscapeKey()
    {
        // Escape first closes the snippet panel and returns to level 1. Only a second press
        // returns to the navigation menu.
        if (_isSnippetSelectionMode)
        {
            // 收起片段面板，返回文件夹列表
            _isSnippetSelectionMode = false;
            ViewModel.CollapsePanel();
            FolderListView.Focus(FocusState.Programmatic);
            
            MainWindow mainWindow = App.MainWindow;
            mainWindow?.SetNavigationLevel(1);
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
        MainWindow mainWindow = App.MainWindow;
        mainWindow?.ReturnToNavViewLevel();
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
                // The first click enters selection mode. Later clicks only reload snippets for the
                // new folder.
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
            // Image, file and folder snippets are ignored when the target accepts only text. The
            // same rule is in UseSnippet_Click and RefreshSnippetDisabledState.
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
                if (listView != null)
                {
                    // The list is disabled only while Execute runs synchronously, and the finally
                    // block re-enables it even if the command throws.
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
    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        TextBox inputBox = new()
        {
            PlaceholderText = "请输入新文件夹名称",
            Text = "新建文件夹",
        };
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "新建文件夹",
            Content = inputBox,
            PrimaryButtonText = "确定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Trimmed names that are empty are ignored, so the dialog closes with nothing created.
            string folderName = inputBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(folderName))
            {
                ViewModel.CreateFolder(folderName);
            }
        }
    }
    private async void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem || menuItem.DataContext is not SnippetFolder folder)
        {
            return;
        }
        TextBox inputBox = new()
        {
            PlaceholderText = "请输入新文件夹名称",
            Text = folder.Name,
            SelectionStart = 0,
            SelectionLength = folder.Name.Length
        };
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "重命名文件夹",
            Content = inputBox,
            PrimaryButtonText = "确定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string newName = inputBox.Text.Trim();
            // Empty names and names equal to the current one skip the rename.
            if (!string.IsNullOrWhiteSpace(newName) && newName != folder.Name)
            {
                ViewModel.RenameFolder(folder, newName);
            }
        }
    }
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
            // The folder is selected and the panel opened before the dialog. The 150 ms delay lets
            // the panel settle before the ContentDialog shows. Failures are swallowed, so a failed
            // create leaves no message.
            ViewModel.SelectedFolder = folder;
            EnterSnippetSelectionMode();
            await Task.Delay(150);
            await ShowCreateSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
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
            await ShowCreateImageSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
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
            await ShowCreateFileSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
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
            await ShowCreateFolderSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem || menuItem.DataContext is not SnippetFolder folder)
        {
            return;
        }
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "删除文件夹",
            Content = $"确定要删除文件夹'{folder.Name}'及其中的所有文本吗？此操作无法撤销。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            ViewModel.DeleteFolder(folder);
        }
    }
    /// <summary>
    /// The ListView has already reordered Folders. That order is saved as Id strings, then the
    /// visible 1-based numbers are rewritten.
    /// </summary>
    private void FolderListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        try
        {
            List<string> folderIds = ViewModel.Folders.Select(f => f.Id.ToString()).ToList();
            App.GetService<IDataService>().ReorderFolders(folderIds);
            RefreshFolderNumberLabels();
        }
        catch (Exception ex)
        {
        }
    }
    /// <summary>
    /// Only realized containers are updated. Virtualized items whose container is null are skipped
    /// and show their numbers when their template is applied again.
    /// </summary>
    private void RefreshFolderNumberLabels()
    {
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
    /// <summary>
    /// Persists the order the ListView left in Snippets after the drag. It also copies that order
    /// into SelectedFolder.Snippets so the cached folder matches storage. Nothing happens if no
    /// folder is selected.
    /// </summary>
    private void SnippetListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        try
        {
            if (ViewModel.SelectedFolder == null)
            {
                return;
            }
            List<string> snippetIds = ViewModel.Snippets.Select(s => s.Id.ToString()).ToList();
            App.GetService<IDataService>().ReorderSnippets(
                ViewModel.SelectedFolder.Id.ToString(),
                snippetIds
            );
            // The ViewModel list order is treated as the source of truth after the drag.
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
    /// Dims items to 0.4 opacity and adds a tooltip when the target accepts only text and the item
    /// is an image, file or folder. This uses the same rule as the click and menu guards.
    /// Unrealized containers are skipped.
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
    private async void DeleteSnippet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem)
        {
            return;
        }
        if (menuItem.DataContext is not SnippetItem snippet)
        {
            return;
        }
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "删除片段",
            Content = $"确定要删除片段'{snippet.Name}'吗？此操作无法撤销。",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            ViewModel.DeleteSnippet(snippet);
        }
    }
    private async void AddTextSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCreateSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddImageSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCreateImageSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddFileSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCreateFileSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddFolderSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCreateFolderSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async void AddSnippet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ShowCreateSnippetDialogAsync();
        }
        catch (Exception ex)
        {
        }
    }
    private async Task ShowCreateSnippetDialogAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "新建代码片段",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 600,
            Height = 800
        };
        TextBox nameBox = new()
        {
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        TextBox contentBox = new()
        {
            PlaceholderText = "片段内容（必填）",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            Height = 150,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        TextBox descriptionBox = new()
        {
            PlaceholderText = "描述（可选）",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            Height = 120,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        TextBox formatBox = new()
        {
            PlaceholderText = "例如：.md",
            Text = ".txt"
        };
        TextBox folderNameBox = new()
        {
            PlaceholderText = "例如：模版",
            Text = "片段"
        };
        StackPanel contentPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("片段内容:", contentBox));
        contentPanel.Children.Add(CreateLabeledInput("描述（可选）:", descriptionBox));
        contentPanel.Children.Add(CreateLabeledInput("文件格式 (default:.txt):", formatBox));
        contentPanel.Children.Add(CreateLabeledInput("文件夹名称:", folderNameBox));
        dialog.Content = contentPanel;
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            string content = contentBox.Text.Trim();
            string description = descriptionBox.Text.Trim();
            string format = formatBox.Text.Trim();
            string folderName = folderNameBox.Text.Trim();
            // Name is checked before content, so only the first missing field is reported per save
            // attempt.
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            if (string.IsNullOrEmpty(content))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段内容！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // Empty format defaults to ".txt" and a missing dot is prepended. For example, "md"
            // becomes ".md". A blank folder name defaults to "片段".
            if (string.IsNullOrWhiteSpace(format))
            {
                format = ".txt";
            }else if(!format.StartsWith('.')){
                // The dot is added as a char prefix, so ".txt" stays the same and "txt" becomes
                // ".txt".
                format = '.' + format;
            }
            if (string.IsNullOrWhiteSpace(folderName))
            {
                folderName = "片段";
            }
            ViewModel.CreateSnippet(name, content, description, format, folderName);

            // 重新加载片段数据
            ViewModel.LoadSnippets();

            // 强制刷新编号标签
            RefreshSnippetNumberLabels();
        }
    }
    private async Task ShowCreateImageSnippetDialogAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "新建图片片段",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 500,
            Height = 150
        };
        TextBox nameBox = new()
        {
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        Button pickButton = new()
        {
            Content = "选择图片",
            Width = 100,
            Height = 32,
        };
        TextBlock fileNameText = new()
        {
            Text = "未选择",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock folderLabelText = new()
        {
            Text = "归属文件夹: 图片"
        };
        StackPanel contentPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("图片文件:", pickButton));
        contentPanel.Children.Add(fileNameText);
        contentPanel.Children.Add(folderLabelText);
        dialog.Content = contentPanel;
        var progressControl = new Grid
        {
            Visibility = Visibility.Collapsed,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            }
        };
        var progressLabel = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 4),
            FontSize = 12,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ControlDescriptionBrush"]
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };
        progressControl.Children.Add(progressLabel);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(progressLabel, 0);
        progressControl.Children.Add(progressBar);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(progressBar, 1);
        contentPanel.Children.Add(progressControl);
        // Picking images imports them in a batch right away, before the dialog's Save button is
        // ever pressed. After the import the dialog hides and a fresh one opens, which is not
        // awaited, so the outer ShowAsync returns without Primary and the name path below is
        // skipped.
        pickButton.Click += async (s, e) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                // The window handle comes from a non-public GetWindowHandle method found by
                // reflection. The picker is initialized with it because an unpackaged WinUI 3
                // picker needs an owner HWND.
                var hwnd = (nint)App.MainWindow.GetType().GetMethod("GetWindowHandle",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(App.MainWindow, null);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".bmp");
                picker.FileTypeFilter.Add(".tiff");
                var files = await picker.PickMultipleFilesAsync();
                if (files != null && files.Count > 0)
                {
                    progressControl.Visibility = Visibility.Visible;
                    progressLabel.Text = $"准备批量导入 {files.Count} 张图片...";
                    progressBar.Value = 0;
                    // The progress callback may run off the UI thread, so updates go through
                    // DispatcherQueue. The index is treated as 1-based. For example, index 3 of
                    // total 4 gives 75 on a 0–100 bar.
                    int successCount = await ViewModel.BatchImportImagesAsync(files, (index, total) =>
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            progressLabel.Text = $"正在导入第 {index} 张，共 {total} 张...";
                            progressBar.Value = (double)index / total * 100;
                        });
                    });
                    fileNameText.Text = $"已成功导入 {successCount} 张";
                    progressLabel.Text = $"全部导入完成 ({successCount} 成功)";
                    progressBar.Value = 100;
                    dialog.Hide();
                    ShowCreateImageSnippetDialogAsync();
                }
                else
                {
                    progressControl.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                progressControl.Visibility = Visibility.Collapsed;
            }
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // Nothing from the picker is passed here (tempImportedFilePath is null), so this save
            // relies only on what the ViewModel already holds. A null return is treated as a
            // failure.
            string? savedFile = ViewModel.SaveNewImageSnippet(name, tempImportedFilePath: null);
            if (savedFile == null)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "保存图片片段失败！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
            else
            {
                ViewModel.LoadSnippets();
                RefreshSnippetNumberLabels();
            }
        }
    }
    private async Task ShowCreateFileSnippetDialogAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "新建文件/文件夹片段",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 500,
            Height = 220
        };
        TextBox nameBox = new()
        {
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        Button pickFileButton = new()
        {
            Content = "选择文件",
            Width = 100,
            Height = 32,
        };
        Button pickFolderButton = new()
        {
            Content = "选择文件夹",
            Width = 100,
            Height = 32,
        };
        TextBlock fileNameText = new()
        {
            Text = "未选择",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock folderLabelText = new()
        {
            Text = "归属文件夹: 文件"
        };
        StackPanel buttonPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        buttonPanel.Children.Add(pickFileButton);
        buttonPanel.Children.Add(pickFolderButton);
        StackPanel contentPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("选择文件或文件夹:", buttonPanel));
        contentPanel.Children.Add(fileNameText);
        contentPanel.Children.Add(folderLabelText);
        dialog.Content = contentPanel;
        // Captured by the picker handlers. The last picker used, file or folder, decides both the
        // path and isFolder.
        string? selectedFilePath = null;
        bool isFolder = false;
        pickFileButton.Click += async (s, e) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                var hwnd = (nint)App.MainWindow.GetType().GetMethod("GetWindowHandle",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(App.MainWindow, null);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
                picker.FileTypeFilter.Add("*");
                var file = await picker.PickSingleFileAsync();
                if (file != null)
                {
                    selectedFilePath = file.Path;
                    isFolder = false;
                    fileNameText.Text = file.Name;
                }
            }
            catch (Exception ex)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = $"选择文件失败：{ex.Message}",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
        };
        pickFolderButton.Click += async (s, e) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FolderPicker();
                var hwnd = (nint)App.MainWindow.GetType().GetMethod("GetWindowHandle",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(App.MainWindow, null);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
                var folder = await picker.PickSingleFolderAsync();
                if (folder != null)
                {
                    selectedFilePath = folder.Path;
                    isFolder = true;
                    fileNameText.Text = folder.Name;
                }
            }
            catch (Exception ex)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = $"选择文件夹失败：{ex.Message}",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // Both a name and a picked path are required. Each failure shows its own error and
            // leaves nothing saved.
            if (string.IsNullOrEmpty(selectedFilePath))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请选择文件或文件夹！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            string? normalizedPath = ViewModel.SaveNewFileSnippet(name, selectedFilePath, isFolder);
            if (normalizedPath == null)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = $"保存{(isFolder ? "文件夹" : "文件")}片段失败！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
            else
            {
                ViewModel.LoadSnippets();
                RefreshSnippetNumberLabels();
            }
        }
    }
    private async Task ShowCreateFolderSnippetDialogAsync()
    {
        ContentDialog dialog = new()
        {
            XamlRoot = this.XamlRoot,
            Title = "新建文件夹片段",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 500,
            Height = 220
        };
        TextBox nameBox = new()
        {
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        Button pickFolderButton = new()
        {
            Content = "选择文件夹",
            Width = 100,
            Height = 32,
        };
        TextBlock fileNameText = new()
        {
            Text = "未选择",
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlock folderLabelText = new()
        {
            Text = "归属文件夹: 文件夹"
        };
        StackPanel contentPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 12,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("选择文件夹:", pickFolderButton));
        contentPanel.Children.Add(fileNameText);
        contentPanel.Children.Add(folderLabelText);
        dialog.Content = contentPanel;
        string? selectedFolderPath = null;
        pickFolderButton.Click += async (s, e) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FolderPicker();
                var hwnd = (nint)App.MainWindow.GetType().GetMethod("GetWindowHandle",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(App.MainWindow, null);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
                picker.ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail;
                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
                var folder = await picker.PickSingleFolderAsync();
                if (folder != null)
                {
                    selectedFolderPath = folder.Path;
                    fileNameText.Text = folder.Name;
                }
            }
            catch (Exception ex)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = $"选择文件夹失败：{ex.Message}",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            if (string.IsNullOrEmpty(selectedFolderPath))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请选择文件夹！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            string? normalizedPath = ViewModel.SaveNewFolderSnippet(name, selectedFolderPath);
            if (normalizedPath == null)
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "保存文件夹片段失败！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
            }
            else
            {
                ViewModel.LoadSnippets();
                RefreshSnippetNumberLabels();
            }
        }
    }
    private async Task ShowEditSnippetDialogAsync(SnippetItem snippet)
    {
        if (snippet.SnippetType == SnippetType.Image)
        {
            await ShowEditImageSnippetDialogAsync(snippet);
        }
        else if (snippet.SnippetType == SnippetType.File)
        {
            await ShowEditFileSnippetDialogAsync(snippet);
        }
        else if (snippet.SnippetType == SnippetType.Folder)
        {
            await ShowEditFolderSnippetDialogAsync(snippet);
        }
        else
        {
            await ShowEditTextSnippetDialogAsync(snippet);
        }
    }

    private async Task ShowEditTextSnippetDialogAsync(SnippetItem snippet)
    {
        // 保存原始值用于比较 5 个可修改字段：名称、描述、格式、文件夹、内容
        var originalName = snippet.Name;
        var originalContent = snippet.Content;
        var originalDescription = snippet.Description ?? "";
        var originalFormat = snippet.PasteFormat ?? ".txt";
        var originalFolderName = snippet.Folder?.Name ?? "片段";

        var nameBox = new TextBox
        {
            Text = snippet.Name,
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        var contentBox = new TextBox
        {
            Text = snippet.Content,
            PlaceholderText = "片段内容（必填）",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            Height = 150,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var descriptionBox = new TextBox
        {
            Text = snippet.Description ?? "",
            PlaceholderText = "描述（可选）",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            Height = 120,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var formatBox = new TextBox
        {
            Text = snippet.PasteFormat ?? ".txt",
            PlaceholderText = "例如：.md"
        };
        var folderNameBox = new ComboBox
        {
            IsEditable = true,
            Text = snippet.Folder?.Name ?? "片段"
        };
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("片段内容:", contentBox));
        contentPanel.Children.Add(CreateLabeledInput("描述（可选）:", descriptionBox));
        contentPanel.Children.Add(CreateLabeledInput("文件格式 (default:.txt):", formatBox));
        contentPanel.Children.Add(CreateLabeledInput("文件夹名称:", folderNameBox));
        
        // ScrollViewer 包裹整体内容，使滚动条在内容区最右侧
        var scrollViewer = new ScrollViewer
        {
            Content = contentPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 0)
        };

        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "编辑代码片段",
            Content = scrollViewer,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 600,
            Height = 800
        };

        UpdateCollapsedTitle(dialog);

        // 空值校验：阻止保存空名称或空内容
        dialog.PrimaryButtonClick += (s, e) =>
        {
            var name = nameBox.Text.Trim();
            var content = contentBox.Text.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(content))
            {
                e.Cancel = true;
                var errMsg = !string.IsNullOrEmpty(name) ? "请输入片段内容！" : "请输入片段名称！";
                var errDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = errMsg,
                    CloseButtonText = "确定"
                };
                _ = errDialog.ShowAsync();
            }
        };

        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            string content = contentBox.Text.Trim();
            string description = descriptionBox.Text.Trim();
            string format = formatBox.Text.Trim();
            // ComboBox 优先使用选中项，否则使用输入的文本
            string folderName = folderNameBox.SelectedItem is ComboBoxItem cbi 
                ? (string)cbi.Content 
                : (folderNameBox.Text ?? "片段");

            // Empty format becomes ".txt" and a missing leading dot is added. For example, "md"
            // becomes ".md". This runs before the comparison so that normalised input equal to the
            // original does not count as a change.
            if (string.IsNullOrWhiteSpace(format))
            {
                format = ".txt";
            }
            else if (format.Length > 0 && !format.StartsWith('.'))
            {
                format = '.' + format;
            }

            // 比较各个字段是否有变化（考虑格式化后的值）
            bool hasNameChanged = name != originalName;
            bool hasContentChanged = content != originalContent;
            bool hasDescriptionChanged = description != originalDescription;
            bool hasFormatChanged = format != originalFormat;
            bool hasFolderChanged = folderName != originalFolderName;

            // 检查是否至少有一个字段被修改
            if ((hasNameChanged || hasContentChanged || hasDescriptionChanged || 
                 hasFormatChanged || hasFolderChanged) && 
                !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(content))
            {
                ViewModel.UpdateSnippet(snippet, name, content, description, format, folderName);
                // 重新加载片段数据
                ViewModel.LoadSnippets();
                // 强制刷新编号标签
                RefreshSnippetNumberLabels();
            }
        }

    }

    private async Task ShowEditImageSnippetDialogAsync(SnippetItem snippet)
    {
        var nameBox = new TextBox
        {
            Text = snippet.Name,
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        string? imagePath = ViewModel.ResolveSnippetItemPath(snippet);
        var previewImage = new Image
        {
            MaxWidth = 200,
            MaxHeight = 200,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // A missing path leaves the preview empty. A URI or bitmap failure is swallowed so the
        // dialog still opens.
        if (!string.IsNullOrEmpty(imagePath))
        {
            try
            {
                var bitmapImage = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                    new Uri(imagePath, UriKind.RelativeOrAbsolute));
                previewImage.Source = bitmapImage;
            }
            catch (Exception ex)
            {
            }
        }
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(CreateLabeledInput("当前图片:", previewImage));
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = "编辑图片片段",
            Content = contentPanel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 600,
            Height = 850
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // tempImportedFilePath is null, so only the name changes and the image stays as it is.
            ViewModel.UpdateImageSnippet(snippet, name, tempImportedFilePath: null);
            ViewModel.LoadSnippets();
            RefreshSnippetNumberLabels();
        }
    }

    private async Task ShowEditFileSnippetDialogAsync(SnippetItem snippet)
    {
        bool isFolder = snippet.SnippetType == SnippetType.Folder;
        string title = isFolder ? "编辑文件夹片段" : "编辑文件片段";
        var nameBox = new TextBox
        {
            Text = snippet.Name,
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        var currentPathText = new TextBlock
        {
            Text = $"当前路径: {snippet.Content}",
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(currentPathText);
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = title,
            Content = contentPanel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 600,
            Height = 600
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // The path is passed back unchanged from snippet.Content. Only the name is editable
            // here.
            ViewModel.UpdateFileSnippet(snippet, name, snippet.Content, isFolder);
            ViewModel.LoadSnippets();
            RefreshSnippetNumberLabels();
        }
    }

    /// <summary>
    /// 编辑文件夹片段
    /// </summary>
    private async Task ShowEditFolderSnippetDialogAsync(SnippetItem snippet)
    {
        string title = "编辑文件夹片段";
        var nameBox = new TextBox
        {
            Text = snippet.Name,
            PlaceholderText = "片段名称（必填）",
            Height = 32
        };
        var currentPathText = new TextBlock
        {
            Text = $"当前路径: {snippet.Content}",
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
            Margin = new Thickness(0, 24, 0, 0)
        };
        contentPanel.Children.Add(CreateLabeledInput("片段名称:", nameBox));
        contentPanel.Children.Add(currentPathText);
        var dialog = new ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = title,
            Content = contentPanel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            Width = 600,
            Height = 600
        };
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ContentDialog errorDialog = new()
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = "请输入片段名称！",
                    CloseButtonText = "确定"
                };
                await errorDialog.ShowAsync();
                return;
            }
            // Always saved with isFolder true, regardless of the item's own flag.
            ViewModel.UpdateFileSnippet(snippet, name, snippet.Content, true);
            ViewModel.LoadSnippets();
            RefreshSnippetNumberLabels();
        }
    }
    private void SnippetListView_DragItemsStarting(object sender, DragItemsStartingEventArgs args)
    {
        if (args.Items.Count == 0)
        {
            return;
        }
        if (args.Items[0] is not SnippetItem snippet)
        {
            return;
        }
        // The snippet is identified by a "snippet:" prefix plus its Id. FolderListItem_Drop parses
        // exactly this format, so both sides must change together.
        args.Data.SetText($"snippet:{snippet.Id}");
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }
    private void FolderListItem_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
    }
    private void FolderListItem_DragOver(object sender, DragEventArgs e)
    {
        // Only text payloads are accepted, which matches the snippet drag format. Other drags get
        // no Move operation and no highlight.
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
        e.Handled = true;
    }
    /// <summary>
    /// Undoes the background and opacity that FolderListItem_DragOver set on the same Grid.
    /// </summary>
    private void FolderListItem_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Grid grid)
        {
            grid.Background = null;
            grid.Opacity = 1.0;
        }
    }
    /// <summary>
    /// Drop handler: the payload must be the "snippet:{Id}" text set by
    /// SnippetListView_DragItemsStarting. Any other text, an id not in the current Snippets list,
    /// or a drop whose nearest Grid ancestor has no SnippetFolder Tag is ignored without effect.
    /// </summary>
    private async void FolderListItem_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.Text))
            {
                return;
            }
            // Clears the drag highlight before the early returns below, so a drop that is then
            // rejected still restores the item's normal look.
            if (sender is Grid grid)
            {
                grid.Background = null;
                grid.Opacity = 1.0;
            }
            var data = await e.DataView.GetTextAsync();
            if (string.IsNullOrEmpty(data) || !data.StartsWith("snippet:"))
            {
                return;
            }
            string snippetId = data.Substring("snippet:".Length);
            SnippetItem? snippet = ViewModel.Snippets.FirstOrDefault(s => s.Id.ToString() == snippetId);
            if (snippet == null)
            {
                return;
            }
            // Walks up from the hit element to the first Grid ancestor. That Grid must carry the
            // target SnippetFolder in its Tag, otherwise the drop is ignored.
            DependencyObject? element = e.OriginalSource as DependencyObject;
            while (element != null && element is not Grid)
            {
                element = VisualTreeHelper.GetParent(element);
            }
            if (element is not Grid gridElement || gridElement.Tag is not SnippetFolder targetFolder)
            {
                return;
            }
            ViewModel.MoveSnippetToFolder(snippet, targetFolder);
        }
        catch (Exception ex)
        {
        }
    }
}
