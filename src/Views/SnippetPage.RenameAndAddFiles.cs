/*
 * Handles three snippet-page actions: renaming a snippet folder through a text-box dialog, and
 * adding a file or folder snippet picked with a system picker. Each add flow first needs a
 * selected folder in the view model. It marks the main window's dialog state open for the whole
 * flow and clears it in a finally block. It then asks for a title in a ContentDialog, saves a new
 * SnippetItem through IDataService, and finally reloads the snippet list and the folder badge.
 */
using System.Text.Json;
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Copyra.Views;

public sealed partial class SnippetPage : Page
{
    private async void RenameFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder comes from the clicked menu item's DataContext; anything that is not a
            // SnippetFolder ends the handler without showing a dialog.
            var menuItem = sender as MenuFlyoutItem;
            var folder = menuItem?.DataContext as SnippetFolder;
            if (folder == null) return;

            var dialog = new ContentDialog
            {
                Title = Copyra.Services.Lang.Get("SnippetDlg_RenameFolder"),
                PrimaryButtonText = Copyra.Services.Lang.Get("Common_OK"),
                CloseButtonText = Copyra.Services.Lang.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // The box starts with the current title fully selected, so typing replaces the whole
            // name at once.
            var textBox = new TextBox
            {
                Text = folder.Title,
                PlaceholderText = Copyra.Services.Lang.Get("SnippetDlg_InputNewName"),
                SelectionStart = 0,
                SelectionLength = folder.Title.Length
            };
            dialog.Content = textBox;

            // Only blank or whitespace-only input is rejected; other text is passed on untrimmed,
            // so " Docs " reaches the command as typed.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(textBox.Text))
            {
                // The command is given only the new name, so the target folder is set on the view
                // model before it runs.
                ViewModel.SelectedFolder = folder; // Ensure selected folder is set
                ViewModel.RenameFolderCommand.Execute(textBox.Text);
            }
        }
        catch (Exception)
        {
        }
    }

    private async Task AddFileSnippetAsync(object sender, RoutedEventArgs e)
    {
        // This check runs before SetDialogOpen(true), so returning here leaves the dialog state
        // untouched.
        if (ViewModel.SelectedFolder == null) return;

        // From here on, every exit path (picker cancelled, dialog cancelled, exception or success)
        // reaches the finally block that resets this flag.
        App.MainWindow?.SetDialogOpen(true);
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.List,
                SuggestedStartLocation = PickerLocationId.Desktop
            };
            // The picker needs at least one file-type filter entry; "*" admits every file type.
            picker.FileTypeFilter.Add("*");

            // In a desktop WinUI app the picker must be bound to the owning window's handle before
            // it can be shown.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var files = await picker.PickMultipleFilesAsync();
            // Cancelling the picker yields no files and ends the flow, and the finally block still
            // clears the dialog state.
            if (files == null || files.Count == 0) return;

            var filePaths = files.Select(f => f.Path).ToList();
            // With one file C:\Work\report.pdf the default title is "report.pdf". With three files
            // it is the localized "files count" text formatted with 3.
            var defaultTitle = files.Count == 1 ? Path.GetFileName(files[0].Path) : Copyra.Services.Lang.Format("SnippetDlg_FilesCount", files.Count);
            
            // The default title is only a placeholder, not the box's text. An untouched box
            // therefore reads as empty and falls back to defaultTitle below.
            var titleBox = new TextBox
            {
                Header = Copyra.Services.Lang.Get("SnippetDlg_SnippetName"),
                PlaceholderText = defaultTitle
            };

            // The list shows bare file names, while the snippet stores the full paths. Wrapping is
            // capped at ten lines so long selections keep the dialog a usable size.
            var fileListText = new TextBlock
            {
                Text = string.Join("\n", filePaths.Select(Path.GetFileName)),
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 10
            };

            var contentPanel = new StackPanel { Spacing = 8, MinWidth = 300 };
            contentPanel.Children.Add(titleBox);
            contentPanel.Children.Add(new TextBlock 
            { 
                Text = Copyra.Services.Lang.Format("SnippetDlg_SelectedFiles", files.Count), 
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
            });
            contentPanel.Children.Add(fileListText);

            var dialog = new ContentDialog
            {
                Title = Copyra.Services.Lang.Get("SnippetDlg_AddFileSnippet"),
                Content = contentPanel,
                PrimaryButtonText = Copyra.Services.Lang.Get("Common_Add"),
                CloseButtonText = Copyra.Services.Lang.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                // A blank or whitespace title is replaced by the default computed from the picked
                // files.
                var title = string.IsNullOrWhiteSpace(titleBox.Text) ? defaultTitle : titleBox.Text;
                
                // FolderId is read from SelectedFolder after the dialog closes, so the snippet
                // goes into whatever folder is selected at that moment.
                var snippet = new SnippetItem
                {
                    FolderId = ViewModel.SelectedFolder.Id,
                    Title = title,
                    SnippetType = SnippetType.File,
                    FilePaths = filePaths
                };

                var dataService = App.GetService<IDataService>();
                dataService.CreateSnippet(snippet);
                
                // The list and the badge are refreshed only after the snippet is saved, so both
                // include the new item.
                ViewModel.LoadSnippets();
                ViewModel.RefreshFolderBadge();
            }
        }
        finally
        {
            App.MainWindow?.SetDialogOpen(false);
        }
    }

    private async Task AddFolderSnippetAsync(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedFolder == null) return;

        App.MainWindow?.SetDialogOpen(true);
        try
        {
            var picker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.Desktop
            };
            // The folder picker also needs a filter entry before it can be shown.
            picker.FileTypeFilter.Add("*");

            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow!);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var folder = await picker.PickSingleFolderAsync();
            if (folder == null) return;

            var folderPath = folder.Path;
            // The last path segment becomes the default title, for example C:\Work\Docs gives
            // "Docs".
            var defaultTitle = System.IO.Path.GetFileName(folderPath);

            var titleBox = new TextBox
            {
                Header = Copyra.Services.Lang.Get("SnippetDlg_SnippetName"),
                PlaceholderText = defaultTitle
            };

            var contentPanel = new StackPanel { Spacing = 8, MinWidth = 300 };
            contentPanel.Children.Add(titleBox);
            contentPanel.Children.Add(new TextBlock 
            { 
                Text = Copyra.Services.Lang.Get("SnippetDlg_FolderPath"), 
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
            });
            contentPanel.Children.Add(new TextBlock 
            { 
                Text = folderPath, 
                Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap
            });

            var dialog = new ContentDialog
            {
                Title = Copyra.Services.Lang.Get("SnippetDlg_AddFolderSnippet"),
                Content = contentPanel,
                PrimaryButtonText = Copyra.Services.Lang.Get("Common_Add"),
                CloseButtonText = Copyra.Services.Lang.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                var title = string.IsNullOrWhiteSpace(titleBox.Text) ? defaultTitle : titleBox.Text;
                
                var snippet = new SnippetItem
                {
                    FolderId = ViewModel.SelectedFolder.Id,
                    Title = title,
                    SnippetType = SnippetType.Folder,
                    FilePaths = new List<string> { folderPath }
                };

                var dataService = App.GetService<IDataService>();
                dataService.CreateSnippet(snippet);
                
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
