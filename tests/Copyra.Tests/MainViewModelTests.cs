/*
 * Drives MainViewModel's commands against real data, checking keyboard navigation across folders
 * and items, deletion, clearing and switching the active folder. The constructor rebuilds the same
 * five clips before every test, reloads, and makes the first folder active and selected.
 * Navigation has two modes. In folder mode Up and Down move between folders; in item selection,
 * entered with Right, they move within the expanded folder. Commands that change data delete
 * through the data service and reload the folders.
 */
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// The history page's view model over the program's singletons: 3 folders of 2 clips, five clips
/// t0..t4 (t4 newest), so the folders hold [t4 t3] [t2 t1] [t0].
/// </summary>
public class MainViewModelTests
{
    private readonly MainViewModel _vm = App.GetService<MainViewModel>();
    private readonly IDataService _data = App.GetService<IDataService>();
    private readonly AppSettings _settings = App.GetService<ISettingsService>().Settings;
    private readonly List<ClipItem> _clips;

    public MainViewModelTests()
    {
        // Settings and data are shared, so the layout is rebuilt here for each test.
        _settings.FolderCount = 3;
        _settings.MaxItemsPerFolder = 2;
        _data.ClearClips();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        _clips = Enumerable.Range(0, 5).Select(i => new ClipItem { TextContent = $"t{i}", UpdatedAt = now - 10 + i }).ToList();
        _clips.ForEach(_data.SaveClip);
        _vm.RefreshCommand.Execute(null);
        // With folder 0 active, a reload opens on folder 0.
        _vm.SwitchActiveFolderCommand.Execute(_vm.Folders[0]);
    }

    private string[] Texts(ClipFolder folder) => folder.Items.Select(c => c.TextContent!).ToArray();

    [Fact]
    public void NavigatesAcrossFoldersAndItems()
    {
        Assert.Equal(new[] { "t2", "t1" }, Texts(_vm.Folders[1]));

        // Down in folder mode moves to the next folder and expands it.
        _vm.MoveDownCommand.Execute(null);
        Assert.Equal(1, _vm.SelectedFolderIndex);
        Assert.True(_vm.IsExpanded);

        // Right enters item selection on the folder's first item.
        _vm.MoveRightCommand.Execute(null);
        Assert.True(_vm.IsItemSelectionMode);
        Assert.Equal("t2", _vm.SelectedItem?.TextContent);

        _vm.MoveDownCommand.Execute(null);
        // The second Down stays on t1: selection stops at the last item instead of wrapping.
        _vm.MoveDownCommand.Execute(null);
        Assert.Equal("t1", _vm.SelectedItem?.TextContent);

        _vm.MoveUpCommand.Execute(null);
        // Up from the first item leaves item selection and clears SelectedItem.
        _vm.MoveUpCommand.Execute(null);
        Assert.False(_vm.IsItemSelectionMode);
        Assert.Null(_vm.SelectedItem);

        _vm.MoveUpCommand.Execute(null);
        // Up at folder 0 stays there.
        _vm.MoveUpCommand.Execute(null);
        Assert.Equal(0, _vm.SelectedFolderIndex);
        Assert.Same(_vm.Folders[0], _vm.SelectedFolder);

        // A reload that leaves fewer items ends item selection, so Up cannot pass the end.
        _vm.MoveRightCommand.Execute(null);
        // Selects t3, the second item of [t4 t3]; after clearing and reloading, that folder is
        // empty.
        _vm.MoveDownCommand.Execute(null);
        _data.ClearClips();
        _vm.RefreshCommand.Execute(null);
        _vm.MoveUpCommand.Execute(null);
        Assert.False(_vm.IsItemSelectionMode);
    }

    [Fact]
    public async Task DeletingAnItemRemovesItsImagesAndLeavesATombstoneForSync()
    {
        // A fresh sync folder with clip history and images turned on.
        var syncDir = Directory.CreateTempSubdirectory().FullName;
        _settings.Sync.Enabled = true;
        _settings.Sync.SyncFolderPath = syncDir;
        _settings.Sync.SyncClipHistory = true;
        _settings.StoreTypes.Image = true;
        var sync = App.GetService<ISyncService>();
        sync.Start();
        try
        {
            var clipboard = (ClipboardService)App.GetService<IClipboardService>();
            var png = TestImages.Png(30, 30);
            var image = clipboard.BuildClip(null, null, null, png, null, false)!;
            // AddClip gets the PNG bytes as well; afterwards the clip's export under
            // CopyraSync/clips as <Id>.json and its image and thumbnail files exist.
            clipboard.AddClip(image, png);
            var exported = Path.Combine(syncDir, "CopyraSync", "clips", $"{image.Id}.json");
            Assert.True(File.Exists(exported));
            Assert.True(File.Exists(image.ImagePath) && File.Exists(image.ThumbnailPath));

            await _vm.RefreshCommand.ExecuteAsync(null);
            // The new image clip is the newest, so it sits in folder 0 while folder 1 is the one
            // selected.
            _vm.MoveDownCommand.Execute(null);
            var item = _vm.Folders[0].Items.Single(c => c.Id == image.Id);
            await _vm.DeleteItemCommand.ExecuteAsync(item);

            // Deleting removes the row, both image files and the export, and records the Id in
            // tombstones.json.
            Assert.Null(_data.GetClipById(image.Id.ToString()));
            Assert.False(File.Exists(image.ImagePath) || File.Exists(image.ThumbnailPath));
            Assert.False(File.Exists(exported));
            Assert.Contains(image.Id.ToString(), File.ReadAllText(Path.Combine(syncDir, "CopyraSync", "tombstones.json")));
            // The folder being viewed stays selected after the reload.
            Assert.Equal(1, _vm.SelectedFolderIndex);
        }
        finally
        {
            // Stopping sync and clearing its settings keeps it off for the other tests.
            sync.Stop();
            _settings.Sync.Enabled = false;
            _settings.Sync.SyncFolderPath = string.Empty;
        }
    }

    [Fact]
    public async Task DeletingTheSelectedItemLeavesItemSelection()
    {
        // Right from folder 0 selects t4, which is then deleted.
        _vm.MoveRightCommand.Execute(null);
        await _vm.DeleteItemCommand.ExecuteAsync(_vm.SelectedItem);

        Assert.False(_vm.IsItemSelectionMode);
        Assert.Null(_vm.SelectedItem);
    }

    [Fact]
    public async Task ClearingAFolderDeletesOnlyItsItems()
    {
        // Selects folder 1, [t2 t1]; only those two are deleted.
        _vm.MoveDownCommand.Execute(null);
        await _vm.ClearFolderHistoryCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "t4", "t3", "t0" }, _data.GetClips().Select(c => c.TextContent));
        // After the reload t0 moves up to positions 3–4, that is folder 1.
        Assert.Equal(new[] { "t0" }, Texts(_vm.Folders[1]));
    }

    [Fact]
    public async Task ClearingAllWithoutConfirmationEmptiesTheHistoryAndStopsRemoteImport()
    {
        // No confirmation is asked, and SkipRemoteImport starts false so its change can be seen.
        _settings.ConfirmBeforeClear = false;
        _settings.Sync.SkipRemoteImport = false;

        await _vm.ClearAllHistoryCommand.ExecuteAsync(null);

        Assert.Equal(0, _data.GetClipCount());
        Assert.True(_vm.IsEmpty);
        // Clearing all sets SkipRemoteImport; the next line resets it in the shared settings.
        Assert.True(_settings.Sync.SkipRemoteImport);
        _settings.Sync.SkipRemoteImport = false;
    }

    [Fact]
    public async Task SwitchingTheActiveFolderIsStoredAndShown()
    {
        // Switching marks exactly one folder active and stores that choice.
        _vm.SwitchActiveFolderCommand.Execute(_vm.Folders[2]);
        Assert.Single(_vm.Folders, f => f.IsActive);
        Assert.Equal(_vm.Folders[2].Id, _data.GetActiveClipFolder()!.Id);

        // A reload opens on the active folder.
        await _vm.RefreshCommand.ExecuteAsync(null);
        Assert.Equal(2, _vm.SelectedFolderIndex);
        Assert.Equal(new[] { "t0" }, Texts(_vm.SelectedFolder!));
    }
}
