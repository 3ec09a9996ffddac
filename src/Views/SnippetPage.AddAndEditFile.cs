/*
 * Dialog handlers on the snippet page add a text snippet, add an image snippet, or edit a file
 * snippet's title and file list. The text path goes through the view model's commands: it creates
 * a snippet, fills the editing fields, then saves. The image and file paths write through
 * IDataService directly and then reload the view model's snippet list. Around each file picker,
 * the main window is told that a dialog is open and is told again when it closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Copyra.Models;
using Copyra.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Copyra.Views;

public sealed partial class SnippetPage : Page
{
    // 添加各类 Snippet
    private async Task AddSnippet(object sender, RoutedEventArgs e)
    {
        // With no folder selected, no dialog opens and nothing is created.
        if (ViewModel.SelectedFolder == null) return;

        var titleBox = new TextBox { Header = Lang.Get("SnippetDlg_Name"), PlaceholderText = Lang.Get("SnippetDlg_DefaultTitle") };
        var contentBox = new TextBox
        {
            Header = Lang.Get("SnippetDlg_Content"),
            PlaceholderText = Lang.Get("SnippetDlg_InputContent"),
            Text = "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 150
        };

        var panel = new StackPanel { Spacing = 16, MinWidth = 300 };
        panel.Children.Add(titleBox);
        panel.Children.Add(contentBox);

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SnippetDlg_NewSnippet"),
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_Create"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // A blank or whitespace-only name falls back to the localized default title, the same
            // text shown as the placeholder.
            var title = string.IsNullOrWhiteSpace(titleBox.Text) ? Lang.Get("SnippetDlg_DefaultTitle") : titleBox.Text;
            var text = contentBox.Text ?? string.Empty;

            // The order matters because the editing fields are written only if SelectedSnippet is
            // non-null after the create command runs, and only then saved. If it stays null, the
            // entered title and content are dropped.
            ViewModel.CreateSnippetCommand.Execute(null);
            if (ViewModel.SelectedSnippet != null)
            {
                ViewModel.EditingTitle = title;
                ViewModel.EditingContent = text;
                ViewModel.SaveSnippetCommand.Execute(null);
            }
        }
    }

    private async Task AddImageSnippet(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedFolder == null) return;

        // The flag is raised before the picker opens. The finally block below clears it on every
        // exit, including a cancelled dialog and any exception.
        App.MainWindow?.SetDialogOpen(true);
        try
        {
        var picker = new FileOpenPicker
        {
            ViewMode = PickerViewMode.Thumbnail,
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            FileTypeFilter = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }
        };

        // A FileOpenPicker in a desktop app must be tied to a window handle before it is shown, or
        // showing it fails.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file == null)
        {
            App.MainWindow?.SetDialogOpen(false);
            return;
        }

        // The file name without its extension, e.g. "cat.png" gives "cat", serves as both the
        // placeholder and the fallback title.
        var titleOrDefault = System.IO.Path.GetFileNameWithoutExtension(file.Name);
        var titleBox = new TextBox { Header = Lang.Get("SnippetDlg_SnippetName"), PlaceholderText = titleOrDefault };
        var preview = new Image { MaxHeight = 200, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Margin = new Thickness(0, 12, 0, 0) };

        // A preview that fails to load is ignored, and the dialog still opens with an empty image
        // area. The preview stream is disposed when this block ends.
        try
        {
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            using var fileStream = await file.OpenReadAsync();
            await bitmap.SetSourceAsync(fileStream);
            preview.Source = bitmap;
        }
        catch { }

        var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
        panel.Children.Add(titleBox);
        panel.Children.Add(new TextBlock
        {
            Text = Lang.Get("SnippetDlg_Preview"),
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        });
        panel.Children.Add(preview);

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SnippetDlg_AddImageSnippet"),
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_Add"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // A blank name box falls back to the file-derived title.
        var title = string.IsNullOrWhiteSpace(titleBox.Text) ? titleOrDefault : titleBox.Text;

        // The file is opened a second time and read fully into memory, so one byte array feeds
        // both the stored image and the thumbnail.
        using var stream = await file.OpenStreamForReadAsync();
        using var ms = new System.IO.MemoryStream();
        await stream.CopyToAsync(ms);
        var bytes = ms.ToArray();

        var dataSvc = App.GetService<IDataService>();
        // FileType carries a leading dot, so ".png" is passed as "png".
        var imagePath = dataSvc.SaveImage(bytes, file.FileType.TrimStart('.'));
        // The thumbnail is generated at 80 by 80 from the same bytes.
        var thumbPath = dataSvc.SaveThumbnail(bytes, 80, 80);

        var snippet = new SnippetItem
        {
            FolderId = ViewModel.SelectedFolder.Id,
            Title = title,
            SnippetType = SnippetType.Image,
            ImagePath = imagePath,
            ThumbnailPath = thumbPath
        };
        // The list is reloaded only after the snippet is stored, and the folder badge is refreshed
        // afterwards.
        dataSvc.CreateSnippet(snippet);
        ViewModel.LoadSnippets();
        ViewModel.RefreshFolderBadge();
        }
        finally
        {
            App.MainWindow?.SetDialogOpen(false);
        }
    }

        // 编辑文件 Snippet
        private async Task EditFileSnippetAsync(SnippetItem snippet)
        {
            var titleBox = new TextBox { Header = Lang.Get("SnippetDlg_Name"), PlaceholderText = Lang.Get("SnippetDlg_InputName"), Text = snippet.Title };
            // A working copy keeps the snippet untouched until Save. A null FilePaths starts as an
            // empty list.
            var updatedPaths = new List<string>(snippet.FilePaths ?? new List<string>());

            var fileListText = new TextBlock
            {
                Text = updatedPaths.Count > 0 ? string.Join("\n", updatedPaths.Select(System.IO.Path.GetFileName)) : Lang.Get("SnippetDlg_NoFile"),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 10
            };

            var countText = new TextBlock
            {
                Text = Lang.Format("SnippetDlg_CurrentFiles", updatedPaths.Count),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                Margin = new Thickness(0, 8, 0, 0),
            };

            var reselectButton = new Button { Content = Lang.Get("SnippetDlg_ReselectFile"), Margin = new Thickness(0, 8, 0, 0) };
            // Reselecting replaces the whole list rather than appending to it. Because the lambda
            // reassigns the captured updatedPaths, the save step below sees the new list. A
            // cancelled or empty pick leaves the previous list and labels as they were.
            reselectButton.Click += async (_, _) =>
            {
                var picker = new FileOpenPicker
                {
                    ViewMode = PickerViewMode.List,
                    SuggestedStartLocation = PickerLocationId.ComputerFolder,
                    FileTypeFilter = { "*" },
                };
                var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
                InitializeWithWindow.Initialize(picker, hwnd);

                // The flag is raised only while the picker is open on top of the content dialog.
                // The finally block clears it even if picking throws.
                App.MainWindow?.SetDialogOpen(true);
                try
                {
                    var files = await picker.PickMultipleFilesAsync();
                    if (files != null && files.Count > 0)
                    {
                        updatedPaths = files.Select(f => f.Path).ToList();
                        fileListText.Text = string.Join("\n", files.Select(f => f.Name));
                        countText.Text = Lang.Format("SnippetDlg_CurrentFiles", updatedPaths.Count);
                    }
                }
                finally
                {
                    App.MainWindow?.SetDialogOpen(false);
                }
            };

            var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
            panel.Children.Add(titleBox);
            panel.Children.Add(countText);
            panel.Children.Add(fileListText);
            panel.Children.Add(reselectButton);

            var dialog = new ContentDialog
            {
                Title = Lang.Get("SnippetDlg_EditFileSnippet"),
                Content = panel,
                PrimaryButtonText = Lang.Get("Common_Save"),
                CloseButtonText = Lang.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // A blank name keeps the existing title instead of clearing it.
                snippet.Title = string.IsNullOrWhiteSpace(titleBox.Text) ? snippet.Title : titleBox.Text;
                // The saved list is either the original copy or the last reselected set.
                snippet.FilePaths = updatedPaths;
                // The update time is stored as Unix seconds in UTC.
                snippet.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                App.GetService<IDataService>().UpdateSnippet(snippet);
                // The snippet list is reloaded only after the update is written, so it shows the
                // new title and files.
                ViewModel.LoadSnippets();
            }
        }
    }
