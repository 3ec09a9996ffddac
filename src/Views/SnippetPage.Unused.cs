/*
 * Builds ContentDialogs in code for folder create, rename and delete, and for creating and editing
 * text, image, file and folder snippets. It also has a drag-and-drop move handler and two
 * image-attaching dialogs. Most dialogs follow one pattern: build controls, await ShowAsync, act
 * only on the Primary result, and validate trimmed inputs, showing an error dialog and returning
 * when one fails. They then call a ViewModel method and, where snippets changed, reload them and
 * refresh the number labels. Picker buttons store their choice in locals captured by the click
 * lambda, and those locals are read once the dialog has closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
namespace Copyra.Views;
/// <summary>
/// Out of the build: the other version's dialogs and handlers, which call view-model and model
/// members this version does not have. Nothing in the page calls them.
/// </summary>
public sealed partial class SnippetPage : Page
{
    /// <summary>
    /// Asks for a new folder name, with a default already filled in. Only a Primary result with a
    /// non-blank trimmed name reaches CreateFolder, so Cancel or an all-space entry creates
    /// nothing.
    /// </summary>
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
            // Trimming happens before the blank check, so "  " is rejected and "  Work  " is
            // stored as "Work".
            string folderName = inputBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(folderName))
            {
                ViewModel.CreateFolder(folderName);
            }
        }
    }
    private async void RenameFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder comes from the flyout item's DataContext. Any other sender or context returns
        // before a dialog is shown.
        if (sender is not MenuFlyoutItem menuItem || menuItem.DataContext is not SnippetFolder folder)
        {
            return;
        }
        // The whole current name starts selected, so typing replaces it outright.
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
            // No rename happens when the trimmed name is blank or equal to the current name. The
            // comparison is ordinal, so changing only the letter case still renames.
            if (!string.IsNullOrWhiteSpace(newName) && newName != folder.Name)
            {
                ViewModel.RenameFolder(folder, newName);
            }
        }
    }
    private async void DeleteFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem menuItem || menuItem.DataContext is not SnippetFolder folder)
        {
            return;
        }
        // With Close as the default button, Enter cancels. Deleting a folder and its contents
        // needs an explicit click on the Primary button.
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
    /// Works like folder deletion but for one snippet. The two guards return silently for a
    /// non-menu sender or a context that is not a SnippetItem.
    /// </summary>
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
    /// <summary>
    /// The click handler only starts the text-snippet dialog and waits for it to finish.
    /// </summary>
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
    /// <summary>
    /// Creates a text snippet from five fields. Name and content are required; format and folder
    /// name fall back to defaults.
    /// </summary>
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
        // Each input is wrapped with its label by CreateLabeledInput and stacked vertically, 12
        // apart, in the order the values are read back below.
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
        // Inputs are checked only after the dialog has closed. A failed check shows an error
        // dialog and returns, and the creation dialog is not reopened.
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string name = nameBox.Text.Trim();
            string content = contentBox.Text.Trim();
            string description = descriptionBox.Text.Trim();
            string format = formatBox.Text.Trim();
            string folderName = folderNameBox.Text.Trim();
            // The name is checked before the content, so when both are empty only the name error
            // appears.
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
            // Format examples: blank becomes ".txt", "md" becomes ".md", and ".md" stays as it is.
            if (string.IsNullOrWhiteSpace(format))
            {
                format = ".txt";
            }else if(!format.StartsWith('.')){
                format = '.' + format;
            }
            // A blank folder name falls back to the same default as the box's initial text.
            if (string.IsNullOrWhiteSpace(folderName))
            {
                folderName = "片段";
            }
            // After creating, the snippets are reloaded and the number labels refreshed so the new
            // snippet shows up with its number.
            ViewModel.CreateSnippet(name, content, description, format, folderName);

            // 重新加载片段数据
            ViewModel.LoadSnippets();

            // 强制刷新编号标签
            RefreshSnippetNumberLabels();
        }
    }
    /// <summary>
    /// Creates image snippets. Pressing the picker button imports the chosen images as a batch
    /// straight away, while the dialog is still open and before Save.
    /// </summary>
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
        // The progress area stays collapsed until files are picked. Its two auto-sized rows hold
        // the label above the bar.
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
        // Without these SetRow calls both children would sit in row 0 and overlap.
        Microsoft.UI.Xaml.Controls.Grid.SetRow(progressLabel, 0);
        progressControl.Children.Add(progressBar);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(progressBar, 1);
        contentPanel.Children.Add(progressControl);
        pickButton.Click += async (s, e) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                // Gets the main window handle by calling its non-public GetWindowHandle through
                // reflection. InitializeWithWindow needs that owner handle before a WinUI desktop
                // picker can be shown.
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
                // PickMultipleFilesAsync gives null or an empty list when the user cancels. The
                // else branch then keeps the progress area hidden.
                var files = await picker.PickMultipleFilesAsync();
                if (files != null && files.Count > 0)
                {
                    progressControl.Visibility = Visibility.Visible;
                    progressLabel.Text = $"准备批量导入 {files.Count} 张图片...";
                    progressBar.Value = 0;
                    // The callback posts updates through DispatcherQueue so the label and bar
                    // change on the UI thread. successCount is the number the import reports as
                    // succeeded.
                    int successCount = await ViewModel.BatchImportImagesAsync(files, (index, total) =>
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            progressLabel.Text = $"正在导入第 {index} 张，共 {total} 张...";
                            // The double cast avoids integer division: 3 of 12 gives 25, whereas 3
                            // / 12 in integers would be 0.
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
        // After Save the name is required. SaveNewImageSnippet receives a null imported path, and
        // a null result is reported as a save failure.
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
    /// <summary>
    /// Creates a snippet from either a file or a folder. Both picker buttons write to the same
    /// locals, so the last pick wins and also sets isFolder.
    /// </summary>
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
        // Both click lambdas capture these locals, and they are read only after the dialog has
        // closed.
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
                // The "*" filter lets any file type be chosen.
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
                // A picker failure is shown in its own error dialog with the exception message.
                // The selection keeps whatever it held before.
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
            // A path is required as well as a name. It is still null if neither picker returned
            // anything.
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
            // A null result means the save failed. The error text names the kind of item based on
            // isFolder.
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
    /// <summary>
    /// The folder-only variant of the file dialog, with a single folder picker and a fixed target
    /// folder label.
    /// </summary>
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
                // Here too, the window handle from reflection must be set on the picker before it
                // is shown.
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
            // A null result means the save failed. Otherwise the list is reloaded so the new
            // folder snippet appears.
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
    /// <summary>
    /// Edits a text snippet. The original values are captured with the same fallbacks the controls
    /// use, so fields the user leaves alone compare equal later.
    /// </summary>
    private async Task ShowEditTextSnippetDialogAsync(SnippetItem snippet)
    {
        // 保存原始值用于比较 5 个可修改字段：名称、描述、格式、文件夹、内容
        var originalName = snippet.Name;
        var originalContent = snippet.Content;
        // Example: a snippet with a null PasteFormat shows ".txt". If the user leaves it alone,
        // ".txt" matches the original ".txt" and is not counted as a change.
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
        // An editable ComboBox with no items added here. The folder name is read from the selected
        // ComboBoxItem's Content if there is one, otherwise from the typed Text, falling back to
        // the default name when Text is null.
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

        // The ScrollViewer, not the panel, is the dialog content, so the tall field stack can
        // scroll inside the 600×800 dialog.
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
            // Runs in PrimaryButtonClick before the dialog closes. Setting e.Cancel keeps the
            // dialog open with its input intact when the name or content is empty.
            var name = nameBox.Text.Trim();
            var content = contentBox.Text.Trim();

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(content))
            {
                e.Cancel = true;
                // A non-empty name means the content is what's missing; otherwise the name message
                // is shown, even when both are empty.
                var errMsg = !string.IsNullOrEmpty(name) ? "请输入片段内容！" : "请输入片段名称！";
                var errDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "错误",
                    Content = errMsg,
                    CloseButtonText = "确定"
                };
                // The error dialog is started but not awaited, because this click handler is
                // synchronous.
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

            // Normalizes the format the same way as on creation, e.g. "md" becomes ".md" and blank
            // becomes ".txt".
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
            // Comparisons use the trimmed, normalized values. An original content of "abc\n"
            // against the trimmed "abc" therefore counts as changed.
            bool hasContentChanged = content != originalContent;
            bool hasDescriptionChanged = description != originalDescription;
            bool hasFormatChanged = format != originalFormat;
            bool hasFolderChanged = folderName != originalFolderName;

            // 检查是否至少有一个字段被修改
            if ((hasNameChanged || hasContentChanged || hasDescriptionChanged || 
                 hasFormatChanged || hasFolderChanged) && 
                !string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(content))
            {
                // Reached only when at least one field differs and name and content are both
                // non-empty. Otherwise nothing is written and nothing is reloaded.
                ViewModel.UpdateSnippet(snippet, name, content, description, format, folderName);
                // 重新加载片段数据
                ViewModel.LoadSnippets();
                // 强制刷新编号标签
                RefreshSnippetNumberLabels();
            }
        }

    }
    /// <summary>
    /// Edits an image snippet. Only the name can be changed; the image is shown for reference from
    /// the path the ViewModel resolves.
    /// </summary>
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
        if (!string.IsNullOrEmpty(imagePath))
        {
            try
            {
                // RelativeOrAbsolute lets the resolved path be turned into a Uri either way. If it
                // cannot be, the preview stays empty.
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
            // Only the name comes from the dialog; null is passed as the imported file path.
            ViewModel.UpdateImageSnippet(snippet, name, tempImportedFilePath: null);
            ViewModel.LoadSnippets();
            RefreshSnippetNumberLabels();
        }
    }
    /// <summary>
    /// Edits a file or folder snippet. SnippetType decides the title and flag, and the stored path
    /// is shown read-only.
    /// </summary>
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
            // The stored path is passed back unchanged, so the name is the only value taken from
            // the dialog.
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
        // Same flow as the file edit dialog, but the folder flag passed to UpdateFileSnippet is
        // always true.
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
            ViewModel.UpdateFileSnippet(snippet, name, snippet.Content, true);
            ViewModel.LoadSnippets();
            RefreshSnippetNumberLabels();
        }
    }
    /// <summary>
    /// Accepts only text payloads beginning with "snippet:". The rest is matched against each
    /// snippet's Id.ToString(), e.g. "snippet:42" looks for Id "42".
    /// </summary>
    private async void FolderListItem_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (!e.DataView.Contains(StandardDataFormats.Text))
            {
                return;
            }
            // The sender's drag highlight is cleared as soon as the payload contains text, before
            // the payload is read.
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
            DependencyObject? element = e.OriginalSource as DependencyObject;
            // Walks up from the drop source to the nearest Grid. That Grid's Tag must be the
            // target folder; if it is not, the drop is ignored, even when an outer Grid carries
            // one.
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
        private async void SnippetOverride_Click(object sender, RoutedEventArgs e)
        {
            // Snippets that have a FileName load their text and image from gallery storage. The
            // others use Content and start without an image.
            if (sender is MenuFlyoutItem item && item.DataContext is SnippetItem snippet)
            {
                try
                {
                    var titleBox = new TextBox { PlaceholderText = Lang.Get("SnippetDlg_SnippetTitle"), Text = snippet.Title };
                    var contentBox = new TextBox
                    {
                        PlaceholderText = Lang.Get("SnippetDlg_SnippetTextPh"),
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = 100,
                        MaxHeight = 160,
                        Text = snippet.FileName != null ? SessionGalleryStorage.LoadText(snippet) : snippet.Content
                    };

                    // Image attachment
                    var existingImage = snippet.FileName != null ? SessionGalleryStorage.LoadImage(snippet) : null;
                    // The preview is collapsed unless an existing image was loaded.
                    var previewImage = new Microsoft.UI.Xaml.Controls.Image
                    {
                        MaxHeight = 100, MaxWidth = 200,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                        Visibility = existingImage != null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed
                    };
                    // The thumbnail path swaps ".txt" for ".png" in the file name within the
                    // gallery folder, e.g. "note.txt" becomes "note.png". Replace changes every
                    // occurrence in the name.
                    if (existingImage != null)
                        _ = LoadThumbnailAsync(previewImage, snippet.FileName != null ? System.IO.Path.Combine(Services.AppPaths.SessionGalleryDir, snippet.FileName.Replace(".txt", ".png")) : null!);

                    // These stay null until an image is picked. On save, ?? then keeps the
                    // snippet's existing image and thumbnail paths.
                    string? newImagePath = null;
                    string? newThumbnailPath = null;
                    var attachBtn = new Button
                    {
                        Content = existingImage != null ? Lang.Get("SnippetDlg_ChangeImage") : Lang.Get("SnippetDlg_AttachImage"),
                        FontSize = 11, Padding = new Microsoft.UI.Xaml.Thickness(8, 4, 8, 4)
                    };
                    attachBtn.Click += async (s2, e2) =>
                    {
                        var picker = new Windows.Storage.Pickers.FileOpenPicker
                        {
                            ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
                            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary
                        };
                        picker.FileTypeFilter.Add(".jpg"); picker.FileTypeFilter.Add(".jpeg"); picker.FileTypeFilter.Add(".png");
                        picker.FileTypeFilter.Add(".gif"); picker.FileTypeFilter.Add(".bmp"); picker.FileTypeFilter.Add(".webp");
                        // The owner window handle comes from WindowNative here and is set before
                        // the picker is shown.
                        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.MainWindow!));

                        var file = await picker.PickSingleFileAsync();
                        if (file != null)
                        {
                            try
                            {
                                // The file is opened twice: once as a stream for the preview
                                // bitmap, and once copied into memory for storage.
                                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                                using var stream = await file.OpenReadAsync();
                                await bitmap.SetSourceAsync(stream);
                                previewImage.Source = bitmap;

                                using var rawStream = await file.OpenStreamForReadAsync();
                                using var ms = new System.IO.MemoryStream();
                                await rawStream.CopyToAsync(ms);
                                byte[] data = ms.ToArray();
                                var dataSvc = App.GetService<Copyra.Services.IDataService>();
                                // The extension is stored without its dot, and an 80×80 thumbnail
                                // is made from the same bytes.
                                newImagePath = dataSvc.SaveImage(data, file.FileType.TrimStart('.'));
                                newThumbnailPath = dataSvc.SaveThumbnail(data, 80, 80);
                            }
                            catch { }
                        }
                    };

                    var panel = new StackPanel { Width = 340, Spacing = 8 };
                    panel.Children.Add(new TextBlock { Text = Lang.Get("SnippetDlg_Title"), FontSize = 11, Opacity = 0.7 });
                    panel.Children.Add(titleBox);
                    panel.Children.Add(new TextBlock { Text = Lang.Get("SnippetDlg_Content"), FontSize = 11, Opacity = 0.7 });
                    panel.Children.Add(contentBox);
                    panel.Children.Add(attachBtn);
                    panel.Children.Add(previewImage);

                    var dialog = new ContentDialog
                    {
                        Title = Lang.Get("SnippetDlg_EditSnippet"),
                        Content = panel,
                        PrimaryButtonText = Lang.Get("SnippetDlg_Save"),
                        CloseButtonText = Lang.Get("Common_Cancel"),
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = this.XamlRoot
                    };

                    if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    {
                        // Title and content are assigned as typed, without trimming. The snippet
                        // becomes SelectedSnippet before the command runs, because the command is
                        // executed with a null parameter.
                        snippet.Title = titleBox.Text;
                        snippet.Content = contentBox.Text;
                        snippet.ImagePath = newImagePath ?? snippet.ImagePath;
                        snippet.ThumbnailPath = newThumbnailPath ?? snippet.ThumbnailPath;
                        ViewModel.SelectedSnippet = snippet;
                        ViewModel.UpdateSnippetCommand.Execute(null);
                    }
                }
                catch { }
            }
        }
    private async Task AddImageFromFile_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected folder, because the new snippet's FolderId is taken from it.
        if (ViewModel.SelectedFolder == null) return;

        // The dialog-open flag stays set for the whole flow. The finally block clears it, even on
        // the early return after a cancelled pick.
        App.MainWindow?.SetDialogOpen(true);
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".gif");
            picker.FileTypeFilter.Add(".webp");

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            if (file == null) return;

            // The whole image is copied into memory, and those bytes become the snippet's
            // ImageData.
            var stream = await file.OpenStreamForReadAsync();
            var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);

            var dialog = new ContentDialog
            {
                Title = Copyra.Services.Lang.Get("SnippetDlg_AddImageSnippet"),
                XamlRoot = this.XamlRoot
            };

            var titleBox = new TextBox
            {
                Header = Copyra.Services.Lang.Get("SnippetDlg_SnippetName"),
                PlaceholderText = file.DisplayName
            };

            // The preview loads straight from the picked file's path.
            var image = new Image
            {
                Width = 200,
                Height = 200,
                Source = new BitmapImage(new Uri(file.Path)),
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
            };

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(titleBox);
            panel.Children.Add(new TextBlock { Text = Copyra.Services.Lang.Get("SnippetDlg_Preview"), Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 4) });
            panel.Children.Add(image);

            dialog.Content = panel;
            dialog.PrimaryButtonText = Copyra.Services.Lang.Get("Common_Add");
            dialog.CloseButtonText = Copyra.Services.Lang.Get("Common_Cancel");
            dialog.DefaultButton = ContentDialogButton.Primary;

            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // A blank title falls back to the file's DisplayName, which is also the box's
                // placeholder. ImageFormat keeps FileType with its dot.
                var snippet = new SnippetItem
                {
                    FolderId = ViewModel.SelectedFolder.Id,
                    Title = string.IsNullOrWhiteSpace(titleBox.Text) ? file.DisplayName : titleBox.Text,
                    SnippetType = SnippetType.Image,
                    ImageData = memoryStream.ToArray(),
                    ImageFormat = file.FileType
                };

                // The snippet is created through the data service. Its image is then loaded, the
                // snippets reloaded and the folder badge refreshed, in that order.
                var dataService = App.GetService<IDataService>();
                dataService.CreateSnippet(snippet);
                
                await LoadSnippetImage(snippet);
                ViewModel.LoadSnippets();
                ViewModel.RefreshFolderBadge();
            }
        }
        finally
        {
            App.MainWindow?.SetDialogOpen(false);
        }
    }
}
