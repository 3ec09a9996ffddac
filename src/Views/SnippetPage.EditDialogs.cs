/*
 * Builds and shows the edit dialogs for text, image and folder snippets as part of the page class.
 * Each method creates its controls in code and shows a ContentDialog on the page's XamlRoot. It
 * acts only when the dialog closes with the primary (Save) button. The text dialog passes the
 * values to the view model and runs its save command. The image and folder dialogs change the
 * SnippetItem directly, save it with IDataService.UpdateSnippet and then call
 * ViewModel.LoadSnippets. Pickers opened from inside a dialog call SetDialogOpen(true) on the main
 * window first and SetDialogOpen(false) when they finish.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Copyra.ViewModels;
using Copyra.Views;
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using Copyra.Services;
using Copyra.Models;
using System.Linq;

namespace Copyra.Views;

public sealed partial class SnippetPage : Page
{
    /// <summary>
    /// Does not change the snippet itself. It fills SelectedSnippet, EditingTitle and
    /// EditingContent on the view model and executes SaveSnippetCommand with a null parameter, so
    /// all three must be set before Execute.
    /// </summary>
    private async Task EditTextSnippetAsync(SnippetItem snippet)
    {
        var nameBox = new TextBox { Header = Lang.Get("SnippetDlg_Name"), PlaceholderText = Lang.Get("SnippetDlg_InputName"), Text = snippet.Title };
        var contentBox = new TextBox { Header = Lang.Get("SnippetDlg_Content"), PlaceholderText = Lang.Get("SnippetDlg_InputContent"), Text = snippet.Content, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150 };
        
        var panel = new StackPanel { Spacing = 16, MinWidth = 300 };
        panel.Children.Add(nameBox);
        panel.Children.Add(contentBox);

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SnippetDlg_EditSnippet"),
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_Save"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            ViewModel.SelectedSnippet = snippet;
            // A blank or whitespace-only name keeps the old title, so a name of "  " leaves the
            // title unchanged. Content is not checked this way and may be saved empty.
            ViewModel.EditingTitle = string.IsNullOrWhiteSpace(nameBox.Text) ? snippet.Title : nameBox.Text;
            ViewModel.EditingContent = contentBox.Text ?? string.Empty;
            
            ViewModel.SaveSnippetCommand.Execute(null);
        }
    }

    /// <summary>
    /// The snippet's current image files stay on disk until Save. A newly picked image is written
    /// to storage at once so it can be previewed. Its paths are kept in the locals newImagePath and
    /// newThumbnailPath, which the click handler and the code after ShowAsync both use.
    /// </summary>
    private async Task EditImageSnippetAsync(SnippetItem snippet)
    {
        var nameBox = new TextBox { Header = Lang.Get("SnippetDlg_Name"), PlaceholderText = Lang.Get("SnippetDlg_InputName"), Text = snippet.Title };
        
        string? newImagePath = null;
        string? newThumbnailPath = null;
        
        var previewImage = new Image { MaxHeight = 200, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Margin = new Thickness(0, 12, 0, 0) };

        // The current image is previewed only if its path exists on disk. A load failure is
        // ignored and leaves the preview empty.
        if (!string.IsNullOrEmpty(snippet.ImagePath) && System.IO.File.Exists(snippet.ImagePath))
        {
            try { previewImage.Source = new BitmapImage(new Uri(snippet.ImagePath)); } catch { }
        }

        var changeImageButton = new Button { Content = Lang.Get("SnippetDlg_ChangeImage"), Margin = new Thickness(0, 8, 0, 0) };
        changeImageButton.Click += async (s, ev) =>
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary;
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            picker.FileTypeFilter.Add(".gif");
            picker.FileTypeFilter.Add(".bmp");
            picker.FileTypeFilter.Add(".webp");

            // WinUI 3 requires HWND initialization for FileOpenPicker
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            // The open-dialog flag is cleared in the finally block, so it is reset even when the
            // pick is cancelled or throws.
            App.MainWindow?.SetDialogOpen(true);
            try
            {
                var file = await picker.PickSingleFileAsync();
                if (file is not null)
                {
                    var dataService = App.GetService<IDataService>();

                    // The picked file is read once, and the same bytes produce the stored full
                    // image and the 80x80 thumbnail.
                    var originalData = await System.IO.File.ReadAllBytesAsync(file.Path);
                    // Picking again deletes the earlier pick's files, so only the last pick is kept
                    // and later deleted on cancel.
                    if (!string.IsNullOrEmpty(newImagePath)) dataService.DeleteImage(newImagePath);
                    if (!string.IsNullOrEmpty(newThumbnailPath)) dataService.DeleteImage(newThumbnailPath);
                    // The extension is passed without its dot, so a FileType of ".png" becomes
                    // "png".
                    newImagePath = dataService.SaveImage(originalData, file.FileType.TrimStart('.'));
                    newThumbnailPath = dataService.SaveThumbnail(originalData, 80, 80);

                    // The preview loads the stored copy returned by SaveImage, not the picked
                    // file.
                    try { previewImage.Source = new BitmapImage(new Uri(newImagePath)); } catch { }
                }
            }
            finally
            {
                App.MainWindow?.SetDialogOpen(false);
            }
        };

        var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = Lang.Get("SnippetDlg_CurrentImage"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(previewImage);
        panel.Children.Add(changeImageButton);

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SnippetDlg_EditImageSnippet"),
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_Save"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var dataService = App.GetService<IDataService>();
            
            snippet.Title = string.IsNullOrWhiteSpace(nameBox.Text) ? snippet.Title : nameBox.Text;
            // UpdatedAt is set to the current UTC time in Unix seconds on every save, even if only
            // the title changed.
            snippet.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The old image and thumbnail are deleted only when a new image was picked and Save
            // was chosen. Only then are the snippet's paths replaced.
            if (!string.IsNullOrEmpty(newImagePath))
            {
                if (!string.IsNullOrEmpty(snippet.ImagePath)) dataService.DeleteImage(snippet.ImagePath);
                if (!string.IsNullOrEmpty(snippet.ThumbnailPath)) dataService.DeleteImage(snippet.ThumbnailPath);

                snippet.ImagePath = newImagePath;
                snippet.ThumbnailPath = newThumbnailPath;
            }

            dataService.UpdateSnippet(snippet);
            ViewModel.LoadSnippets();
        }
        else
        {
            // Any result other than Primary, such as Cancel or a dismissed dialog, deletes the
            // files from the last pick so they are not left unused. The thumbnail path is checked
            // separately before it is deleted.
            if (!string.IsNullOrEmpty(newImagePath))
            {
                var dataService = App.GetService<IDataService>();
                dataService.DeleteImage(newImagePath);
                if (!string.IsNullOrEmpty(newThumbnailPath)) dataService.DeleteImage(newThumbnailPath);
            }
        }
    }

    /// <summary>
    /// Edits only the first entry of FilePaths. Picking a folder updates the local updatedPath and
    /// the label text, and nothing is saved until the user chooses Save.
    /// </summary>
    private async Task EditFolderSnippetAsync(SnippetItem snippet)
    {
        var nameBox = new TextBox { Header = Lang.Get("SnippetDlg_Name"), PlaceholderText = Lang.Get("SnippetDlg_InputName"), Text = snippet.Title };
        
        // A null or empty FilePaths gives an empty path, and the label then shows the no-folder
        // text instead.
        var currentPath = snippet.FilePaths?.FirstOrDefault() ?? "";
        var updatedPath = currentPath;

        var pathText = new TextBlock { Text = string.IsNullOrEmpty(currentPath) ? Lang.Get("SnippetDlg_NoFolder") : currentPath, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], TextWrapping = TextWrapping.Wrap };

        var selectFolderButton = new Button { Content = Lang.Get("SnippetDlg_ReselectFolder"), Margin = new Thickness(0, 8, 0, 0) };
        selectFolderButton.Click += async (s, ev) =>
        {
            var folderPicker = new Windows.Storage.Pickers.FolderPicker();
            folderPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
            // The "*" filter is added to the folder picker's FileTypeFilter before the picker is
            // shown.
            folderPicker.FileTypeFilter.Add("*");

            // WinUI 3 requires HWND initialization
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, hwnd);

            App.MainWindow?.SetDialogOpen(true);
            try
            {
                var folder = await folderPicker.PickSingleFolderAsync();
                if (folder is not null)
                {
                    // The picker returns null when cancelled, and then the previous updatedPath
                    // and label are kept.
                    updatedPath = folder.Path;
                    pathText.Text = updatedPath;
                }
            }
            finally
            {
                App.MainWindow?.SetDialogOpen(false);
            }
        };

        var panel = new StackPanel { Spacing = 8, MinWidth = 300 };
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = Lang.Get("SnippetDlg_FolderPath"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"], Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(pathText);
        panel.Children.Add(selectFolderButton);

        var dialog = new ContentDialog
        {
            Title = Lang.Get("SnippetDlg_EditFolderSnippet"),
            Content = panel,
            PrimaryButtonText = Lang.Get("Common_Save"),
            CloseButtonText = Lang.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            snippet.Title = string.IsNullOrWhiteSpace(nameBox.Text) ? snippet.Title : nameBox.Text;
            // Save replaces the whole FilePaths list with a single element. Any entries after the
            // first are dropped. If no folder was picked, the element is the original currentPath.
            snippet.FilePaths = new List<string> { updatedPath };
            snippet.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            App.GetService<IDataService>().UpdateSnippet(snippet);
            // The list is reloaded after UpdateSnippet so the page shows the new title and path.
            ViewModel.LoadSnippets();
        }
    }
}
