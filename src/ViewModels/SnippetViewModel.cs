/*
 * Backs a snippet panel. It keeps the folders, and the snippets of the selected folder, in
 * observable collections, and writes each change to the data service before pushing it to the sync
 * service. Choosing a folder runs OnSelectedFolderChanged, which reloads Snippets and clears the
 * snippet selection. Choosing a snippet copies its title and content into the editing fields, and
 * SaveSnippet writes them back. Each folder also holds its own Snippets list, which is refreshed
 * after creates, deletes, moves and sync imports. Sync imports are applied on the main window's
 * dispatcher queue.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Copyra.Models;
using Copyra.Services;
using LiteDB;
using Microsoft.UI.Xaml;

namespace Copyra.ViewModels;

public partial class SnippetViewModel : ViewModelBase
{
    private readonly IDataService _dataService;
    private readonly IPasteService _pasteService;
    /// <summary>
    /// Resolved on the first use of Value, so commands reach the sync service lazily. The
    /// constructor still resolves one directly to subscribe to imports.
    /// </summary>
    private readonly Lazy<ISyncService> _syncService;

    [ObservableProperty]
    private ObservableCollection<SnippetFolder> folders = new();

    [ObservableProperty]
    private SnippetFolder? selectedFolder;

    [ObservableProperty]
    private ObservableCollection<SnippetItem> snippets = new();

    [ObservableProperty]
    private SnippetItem? selectedSnippet;

    [ObservableProperty]
    private bool isEditing;

    [ObservableProperty]
    private string editingTitle = string.Empty;

    [ObservableProperty]
    private string editingContent = string.Empty;

    [ObservableProperty]
    private bool isExpanded;

    [ObservableProperty]
    private bool isTargetTextOnly;

    /// <summary>
    /// These computed flags raise no notifications of their own, so every method that changes
    /// Folders or Snippets raises OnPropertyChanged for them by name.
    /// </summary>
    public bool IsFoldersEmpty => Folders.Count == 0;
    public bool IsSnippetsEmpty => Snippets.Count == 0;

    public event Action<bool>? ExpandedStateChanged;

    public SnippetViewModel(IDataService dataService, IPasteService pasteService)
    {
        _dataService = dataService;
        _pasteService = pasteService;
        _syncService = new Lazy<ISyncService>(() => App.GetService<ISyncService>());
        // The handler does not touch the collections directly; it enqueues its work onto the main
        // window's dispatcher queue.
        App.GetService<ISyncService>().SnippetImported += OnSnippetImported;
    }

    private void OnSnippetImported(object? sender, SnippetSyncEventArgs e)
    {
        // When App.MainWindow is null, the update is dropped without being applied.
        App.MainWindow?.DispatcherQueue.TryEnqueue(() =>
        {
            if (e.FoldersChanged)
            {
                // LoadFolders replaces every folder instance and selects the selected folder's new
                // instance, or the first folder when it is gone.
                LoadFolders();
            }
            else if (e.ItemsChanged)
            {
                // Refreshes each folder's list from the store. If a read fails, the folder keeps
                // its old list, or gets an empty one when it had none.
                foreach (var f in Folders)
                {
                    try
                    {
                        f.Snippets = _dataService.GetSnippets(f.Id.ToString()).ToList();
                    }
                    catch
                    {
                        f.Snippets ??= new List<SnippetItem>();
                    }
                }
                // Reloads the visible snippets of the selected folder from the store.
                LoadSnippets();
            }
        });
    }

    public override async Task InitializeAsync()
    {
        try
        {
            await base.InitializeAsync();
            LoadFolders();
        }
        catch (Exception)
        {
            throw;
        }
    }

    private void LoadFolders()
    {
        // The finally block resets IsLoading, so the flag clears even when loading throws.
        IsLoading = true;

        try
        {
            // Folders is cleared before the read, so if GetFolders throws, the panel is left with
            // no folders and the exception propagates.
            Folders.Clear();
            var folders = _dataService.GetFolders().ToList();
            foreach (var folder in folders)
            {
                folder.Snippets ??= new List<SnippetItem>();
                try
                {
                    folder.Snippets = _dataService.GetSnippets(folder.Id.ToString()).ToList();
                }
                catch (Exception)
                {
                    // A folder whose snippets fail to load still appears, with an empty list.
                    folder.Snippets = new List<SnippetItem>();
                }
                Folders.Add(folder);
            }
            // An existing selection is kept as its new instance, or falls back to the first folder
            // when it is gone. Setting a new one runs OnSelectedFolderChanged, which loads that
            // folder's snippets.
            SelectedFolder = Folders.FirstOrDefault(f => f.Id == SelectedFolder?.Id) ?? Folders.FirstOrDefault();
            OnPropertyChanged(nameof(IsFoldersEmpty));
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the selected folder's snippets from the data service, not from the folder's own
    /// Snippets list. Any failure leaves the list empty instead of throwing, and IsSnippetsEmpty is
    /// raised on every path.
    /// </summary>
    internal void LoadSnippets()
    {
        try
        {
            Snippets.Clear();

            if (SelectedFolder == null)
            {
                OnPropertyChanged(nameof(IsSnippetsEmpty));
                return;
            }

            var snippets = _dataService.GetSnippets(SelectedFolder.Id.ToString()).ToList();
            foreach (var snippet in snippets)
            {
                Snippets.Add(snippet);
            }
            OnPropertyChanged(nameof(IsSnippetsEmpty));
        }
        catch
        {
            Snippets.Clear();
            OnPropertyChanged(nameof(IsSnippetsEmpty));
        }
    }

    [RelayCommand]
    private void CreateFolder(string name)
    {
        // A blank or whitespace name gets a default title. Index appends the folder at the end:
        // with 3 folders, the new one gets index 3.
        var folder = new SnippetFolder
        {
            Title = string.IsNullOrWhiteSpace(name) ? "新建文件夹" : name,
            Index = Folders.Count
        };

        _dataService.CreateFolder(folder);
        Folders.Add(folder);
        // Selecting the new folder loads its empty snippet list through OnSelectedFolderChanged.
        SelectedFolder = folder;
        _syncService.Value.ExportSnippetFolder(folder);
    }

    [RelayCommand]
    private void RenameFolder(string? newName)
    {
        // Blank names are ignored and the current title stays.
        if (SelectedFolder == null || string.IsNullOrWhiteSpace(newName)) return;
        SelectedFolder.Title = newName;
        SelectedFolder.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _dataService.UpdateFolder(SelectedFolder);
        _syncService.Value.ExportSnippetFolder(SelectedFolder);
    }

    [RelayCommand]
    private void DeleteFolder()
    {
        if (SelectedFolder == null) return;

        // The index is captured before removal so that a neighbour can be selected. Deleting index
        // 1 of 4 selects the folder that slides into index 1. Deleting index 3 of 4 selects Min(3,
        // 2) = 2.
        int deletedIndex = Folders.IndexOf(SelectedFolder);
        var folderId = SelectedFolder.Id.ToString();
        // The store is updated first, then sync is notified, and only then is the collection
        // changed.
        _dataService.DeleteFolder(folderId);
        _syncService.Value.NotifySnippetFolderDeleted(folderId);
        Folders.Remove(SelectedFolder);
        if (Folders.Count > 0)
        {
            SelectedFolder = Folders[Math.Min(deletedIndex, Folders.Count - 1)];
        }
        else
        {
            SelectedFolder = null;
        }
        RefreshEmptyStates();
    }

    [RelayCommand]
    private void CreateSnippet()
    {
        if (SelectedFolder == null) return;

        // Defaults to a fixed title and empty content, appended after the current snippets.
        var snippet = new SnippetItem
        {
            FolderId = SelectedFolder.Id,
            Title = "新建片段",
            Content = string.Empty,
            Index = Snippets.Count
        };

        _dataService.CreateSnippet(snippet);
        Snippets.Add(snippet);
        SelectedSnippet = snippet;
        // Setting SelectedSnippet has already filled the editing fields, so the editor opens on
        // the new snippet.
        IsEditing = true;
        // Runs after the Add so that the folder's list includes the new snippet.
        RefreshFolderBadge();
        _syncService.Value.ExportSnippet(snippet, SelectedFolder.Id.ToString());
    }

    [RelayCommand]
    private void SaveSnippet()
    {
        if (SelectedSnippet == null) return;

        // Captured before the update so that the snippet can be put back at the same position.
        int index = Snippets.IndexOf(SelectedSnippet);

        SelectedSnippet.Title = EditingTitle;
        SelectedSnippet.Content = EditingContent;
        SelectedSnippet.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        _dataService.UpdateSnippet(SelectedSnippet);
        _syncService.Value.ExportSnippet(SelectedSnippet, SelectedSnippet.FolderId.ToString());

        IsEditing = false;

        // Removing and reinserting the same instance raises collection change notifications for
        // that position. The instance is held in a local and reassigned afterwards, so the
        // selection ends on the edited snippet whatever the removal did to it.
        if (index >= 0)
        {
            var saved = SelectedSnippet;
            Snippets.RemoveAt(index);
            Snippets.Insert(index, saved);
            SelectedSnippet = saved;
        }
        OnPropertyChanged(nameof(IsSnippetsEmpty));
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Restores the editing fields from the stored snippet, which discards unsaved edits.
        if (SelectedSnippet != null)
        {
            EditingTitle = SelectedSnippet.Title;
            EditingContent = SelectedSnippet.Content;
        }
        IsEditing = false;
    }

    [RelayCommand]
    private void DeleteSnippet()
    {
        if (SelectedSnippet == null) return;

        // Uses the same neighbour rule as DeleteFolder: the next snippet takes the deleted one's
        // place, or the last one when the tail was deleted.
        int deletedIndex = Snippets.IndexOf(SelectedSnippet);
        var snippetId = SelectedSnippet.Id.ToString();
        _dataService.DeleteSnippet(snippetId);
        _syncService.Value.NotifySnippetDeleted(snippetId);
        Snippets.Remove(SelectedSnippet);

        if (Snippets.Count > 0)
        {
            SelectedSnippet = Snippets[Math.Min(deletedIndex, Snippets.Count - 1)];
        }
        else
        {
            SelectedSnippet = null;
        }
        RefreshFolderBadge();
        OnPropertyChanged(nameof(IsSnippetsEmpty));
    }

    [RelayCommand]
    private void UseSnippet(SnippetItem? snippet)
    {
        // A snippet passed as the command parameter takes precedence over the selection.
        var item = snippet ?? SelectedSnippet;
        if (item == null)
            return;

        // When the paste target only takes text, image, folder and file snippets are ignored.
        if (IsTargetTextOnly && item.SnippetType is SnippetType.Image or SnippetType.Folder or SnippetType.File)
            return;

        _pasteService.CopyAndPaste(item);
    }

    [RelayCommand]
    private void CopySnippet(SnippetItem? snippet)
    {
        var item = snippet ?? SelectedSnippet;
        if (item == null)
            return;

        // Places the snippet on the clipboard without pasting, unlike UseSnippet.
        _pasteService.CopySnippetToClipboard(item);
    }

    [RelayCommand]
    private void StartEdit()
    {
        if (SelectedSnippet == null) return;
        IsEditing = true;
    }

    [RelayCommand]
    private void MoveSnippet(SnippetFolder targetFolder)
    {
        if (SelectedSnippet == null || targetFolder == null)
            return;

        // Moving a snippet into its own folder does nothing.
        if (SelectedSnippet.FolderId == targetFolder.Id)
            return;

        // Only FolderId changes; the snippet keeps its Index value.
        SelectedSnippet.FolderId = targetFolder.Id;
        _dataService.UpdateSnippet(SelectedSnippet);

        _syncService.Value.ExportSnippet(SelectedSnippet, targetFolder.Id.ToString());
        // The snippet leaves the visible list because it no longer belongs to the selected folder.
        // RefreshFolderBadge then updates the source folder's list.
        Snippets.Remove(SelectedSnippet);
        SelectedSnippet = null;
        RefreshFolderBadge();
        OnPropertyChanged(nameof(IsSnippetsEmpty));

        // The target folder's list is reloaded from the store so that it includes the moved
        // snippet.
        targetFolder.Snippets = _dataService.GetSnippets(targetFolder.Id.ToString()).ToList();
    }

    [RelayCommand]
    private void ExportSnippets(string? filePath)
    {
        // A null or empty path is ignored.
        if (string.IsNullOrEmpty(filePath)) return;
        _dataService.ExportSnippets(filePath);
    }

    [RelayCommand]
    private void ImportSnippets(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;
        _dataService.ImportSnippets(filePath);
        // The folders are reloaded after import; LoadFolders selects the new instance of the
        // selected folder.
        LoadFolders();
    }

    public void ExpandPanel()
    {
        // The event is raised only on an actual change, so repeated calls do not notify twice.
        if (!IsExpanded)
        {
            IsExpanded = true;
            ExpandedStateChanged?.Invoke(true);
        }
    }

    public void CollapsePanel()
    {
        if (IsExpanded)
        {
            IsExpanded = false;
            ExpandedStateChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Collapses the panel without raising ExpandedStateChanged, returns the selection to the first
    /// folder, and reads the text-only flag that UseSnippet checks.
    /// </summary>
    public void ResetExpandState()
    {
        IsExpanded = false;
        SelectedSnippet = null;
        // If the first folder is already selected, the generated setter sees no change, so
        // OnSelectedFolderChanged does not run and Snippets is not reloaded.
        SelectedFolder = Folders.Count > 0 ? Folders[0] : null;
        IsTargetTextOnly = _pasteService.IsTargetTextOnly;
        OnPropertyChanged(nameof(IsFoldersEmpty));
        OnPropertyChanged(nameof(IsSnippetsEmpty));
    }

    private void RefreshEmptyStates()
    {
        OnPropertyChanged(nameof(IsFoldersEmpty));
        OnPropertyChanged(nameof(IsSnippetsEmpty));
    }

    /// <summary>
    /// Copies the visible snippets into the selected folder's list. This relies on Snippets holding
    /// that folder's contents.
    /// </summary>
    internal void RefreshFolderBadge()
    {
        if (SelectedFolder == null) return;
        SelectedFolder.Snippets = Snippets.ToList();
    }

    /// <summary>
    /// Also runs when the value becomes null, in which case LoadSnippets leaves the list empty.
    /// Snippets are loaded first, then the snippet selection and edit mode are cleared.
    /// </summary>
    partial void OnSelectedFolderChanged(SnippetFolder? value)
    {
        try
        {
            LoadSnippets();
            SelectedSnippet = null;
            IsEditing = false;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// A null selection clears the editing fields to empty strings.
    /// </summary>
    partial void OnSelectedSnippetChanged(SnippetItem? value)
    {
        if (value != null)
        {
            EditingTitle = value.Title;
            EditingContent = value.Content;
        }
        else
        {
            EditingTitle = string.Empty;
            EditingContent = string.Empty;
        }
    }
}
