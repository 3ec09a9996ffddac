/*
 * Handles the snippet page's folder creation, folder and snippet deletion, drag-and-drop moves of
 * snippets between folders, and thumbnail loading. Each dialog handler builds a ContentDialog on
 * the page's XamlRoot and awaits the user's choice. Only the primary button hands the work to a
 * ViewModel command. The delete and move paths first set ViewModel.SelectedFolder or
 * SelectedSnippet, because those commands are executed with null or with the target folder rather
 * than with the item being acted on.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Extensions.DependencyInjection;
using WinRT.Interop;
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Windows.Storage.Pickers;

namespace Copyra.Views
{
    /// <summary>
    /// Main window for Snippet mode.
    /// </summary>
    public sealed partial class SnippetPage : Page
    {
        /// <summary>
        /// Asks for a folder name and passes it to CreateFolderCommand. An exception anywhere in
        /// the dialog flow is caught and discarded.
        /// </summary>
        private async void CreateFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = Lang.Get("SnippetDlg_NewFolder"),
                    PrimaryButtonText = Lang.Get("Common_Create"),
                    CloseButtonText = Lang.Get("Common_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.XamlRoot
                };

                var textBox = new TextBox { PlaceholderText = Lang.Get("SnippetDlg_DefaultFolderName") };
                dialog.Content = textBox;

                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    // An empty or whitespace-only entry such as "   " becomes the localized
                    // default folder name, which is also the placeholder text; any other entry is
                    // passed as typed, untrimmed.
                    var name = string.IsNullOrWhiteSpace(textBox.Text) ? Lang.Get("SnippetDlg_DefaultFolderName") : textBox.Text;
                    ViewModel.CreateFolderCommand.Execute(name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks for confirmation before deleting the folder the menu item is bound to.
        /// DefaultButton is Close, so pressing Enter cancels rather than deletes.
        /// </summary>
        private async void SnippetDeleteFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuFlyoutItem item && item.DataContext is SnippetFolder folder)
                {
                    var confirm = new ContentDialog
                    {
                        Title = Lang.Get("SnippetDlg_ConfirmDelete"),
                        Content = Lang.Format("SnippetDlg_ConfirmDeleteFolder", folder.Title),
                        PrimaryButtonText = Lang.Get("Common_Delete"),
                        CloseButtonText = Lang.Get("Common_Cancel"),
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };

                    var result = await confirm.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        // DeleteFolderCommand is run with a null parameter, so the folder is made
                        // the current selection before the command executes.
                        ViewModel.SelectedFolder = folder;
                        ViewModel.DeleteFolderCommand.Execute(null);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same confirmation flow as the folder delete, applied to the snippet bound to the menu
        /// item.
        /// </summary>
        private async void SnippetDeleteSnippet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is MenuFlyoutItem item && item.DataContext is SnippetItem snippet)
                {
                    var confirm = new ContentDialog
                    {
                        Title = Lang.Get("SnippetDlg_ConfirmDelete"),
                        Content = Lang.Format("SnippetDlg_ConfirmDeleteSnippet", snippet.Title),
                        PrimaryButtonText = Lang.Get("Common_Delete"),
                        CloseButtonText = Lang.Get("Common_Cancel"),
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = this.XamlRoot
                    };

                    var result = await confirm.ShowAsync();
                    if (result == ContentDialogResult.Primary)
                    {
                        // DeleteSnippetCommand also gets null, so the snippet is selected first.
                        ViewModel.SelectedSnippet = snippet;
                        ViewModel.DeleteSnippetCommand.Execute(null);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves a dragged snippet onto the folder row it was dropped on. The payload is text of
        /// the form "snippet:&lt;id&gt;"; for example, "snippet:42" yields "42", which is compared
        /// with each snippet's Id.ToString().
        /// </summary>
        private async void SnippetRow_Drop(object sender, DragEventArgs e)
        {
            // Clears the drag-over highlight on the row, whatever the payload turns out to be.
            if (sender is Grid grid)
            {
                grid.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
                grid.Opacity = 1.0;
            }

            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                // The deferral keeps the dragged data readable until the text has been read.
                var deferral = e.GetDeferral();
                var text = await e.DataView.GetTextAsync();
                deferral.Complete();
                if (!string.IsNullOrEmpty(text) && text.StartsWith("snippet:"))
                {
                    // The drop is marked handled only for snippet payloads; other text drops are
                    // left unhandled.
                    e.Handled = true;
                    var snippetIdStr = text.Substring("snippet:".Length);

                    // Find the target folder from the element's DataContext
                    SnippetFolder? targetFolder = null;
                    if (sender is FrameworkElement fe && fe.DataContext is SnippetFolder folder)
                        targetFolder = folder;

                    // Drops on elements whose DataContext is not a SnippetFolder are ignored.
                    if (targetFolder == null) return;

                    // Find the snippet being dragged
                    var snippet = ViewModel.Snippets.FirstOrDefault(s => s.Id.ToString() == snippetIdStr);
                    if (snippet != null)
                    {
                        // Only move if source != target
                        if (ViewModel.SelectedFolder?.Id == targetFolder.Id) return;

                        ViewModel.SelectedSnippet = snippet;
                        // The target folder travels as the command parameter, while the snippet to
                        // move is passed through SelectedSnippet, which is set on the line above.
                        ViewModel.MoveSnippetCommand.Execute(targetFolder);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole thumbnail file into memory and decodes it from a MemoryStream into a
        /// BitmapImage. A null or empty path, a missing file, or a read or decode error leaves
        /// image.Source unchanged and is only written to debug output.
        /// </summary>
        private async Task LoadThumbnailAsync(Microsoft.UI.Xaml.Controls.Image image, string? thumbnailPath)
        {
            try
            {
                if (string.IsNullOrEmpty(thumbnailPath) || !System.IO.File.Exists(thumbnailPath))
                {
                    System.Diagnostics.Debug.WriteLine($"[Thumbnail] Not found: {thumbnailPath ?? "null"}");
                    return;
                }

                byte[] data = await System.IO.File.ReadAllBytesAsync(thumbnailPath);
                System.Diagnostics.Debug.WriteLine($"[Thumbnail] Loaded {data.Length} bytes from {thumbnailPath}");

                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                var ms = new System.IO.MemoryStream(data);
                var randomStream = ms.AsRandomAccessStream();
                await bitmap.SetSourceAsync(randomStream);
                // The image source is assigned only after decoding has finished, so a failed
                // decode never replaces the current image.
                image.Source = bitmap;
                System.Diagnostics.Debug.WriteLine($"[Thumbnail] Set as image source OK");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Thumbnail] Error: {ex.Message}");
            }
        }
    }
}
