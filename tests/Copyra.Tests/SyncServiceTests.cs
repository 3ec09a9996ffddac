/*
 * Runs two sync endpoints against one shared folder and checks what crosses between them: clips,
 * snippets, deletions, edits, folder renames, clearing clips, thumbnails for images that arrive
 * late, and stopping during a sync. Some tests call SyncNowAsync by hand in a set order, each call
 * exchanging with the shared folder. Others start the background watcher and poll the local data
 * until a change appears or a time limit passes. The local endpoint is the app's own settings,
 * data and sync services, so each test enables sync in the constructor and disables it again in
 * Dispose.
 */
using Copyra.Models;
using Copyra.Services;
using Copyra.ViewModels;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// Two machines sharing one sync folder: this one is the program's own services, the other a
/// DataService on its own folder with its own settings (another machine id).
/// </summary>
public class SyncServiceTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own empty shared folder.
    /// </summary>
    private readonly string _shared = TempDir();
    /// <summary>
    /// This is the app-wide settings object; what a test changes here is seen by the app's sync
    /// service at once.
    /// </summary>
    private readonly AppSettings _mine = App.GetService<ISettingsService>().Settings;

    public SyncServiceTests()
    {
        _mine.Sync.Enabled = true;
        _mine.Sync.SyncFolderPath = _shared;
    }

    public void Dispose()
    {
        _mine.Sync.Enabled = false;
        _mine.Sync.SyncFolderPath = string.Empty;
    }

    [Fact]
    public async Task ClipsAndSnippetsReachTheOtherMachineAndDeletionsComeBack()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        var clip = new ClipItem { DataHash = Guid.NewGuid().ToString("N"), TextContent = "shared text" };
        data.SaveClip(clip);
        var folder = new SnippetFolder { Title = "Shared folder" };
        data.CreateFolder(folder);
        var snippet = new SnippetItem { FolderId = folder.Id, Title = "shared snippet", Content = "body" };
        data.CreateSnippet(snippet);

        // The other machine's data lives in its own temporary folder, so only files in the shared
        // folder can carry items between the two machines.
        using var otherData = new DataService(TempDir());
        using var other = new SyncService(new OtherMachineSettings(_shared), otherData);

        await sync.SyncNowAsync();
        await other.SyncNowAsync();

        Assert.Equal("shared text", otherData.GetClipByHash(clip.DataHash)!.TextContent);
        Assert.Equal("body", otherData.GetSnippet(snippet.Id.ToString())!.Content);

        // The deletion is reported to the other machine's sync service by hand. The next local
        // sync must then remove the clip here and also delete its file under CopyraSync/clips in
        // the shared folder.
        otherData.DeleteClip(clip.Id.ToString());
        other.NotifyClipDeleted(clip.Id.ToString());
        await sync.SyncNowAsync();

        Assert.Null(data.GetClipById(clip.Id.ToString()));
        Assert.False(File.Exists(Path.Combine(_shared, "CopyraSync", "clips", $"{clip.Id}.json")));
    }

    [Fact]
    public void ADeleteLeavesATombstoneFileThatIsStillBeingWritten()
    {
        var sync = App.GetService<ISyncService>();
        var tombstones = Path.Combine(_shared, "CopyraSync", "tombstones.json");
        Directory.CreateDirectory(Path.GetDirectoryName(tombstones)!);
        // This is a truncated JSON array, as another writer would leave it halfway through. The
        // assertion requires NotifyClipDeleted to leave such a file untouched rather than
        // overwrite it.
        const string partlyWritten = "[{\"id\": \"6578a1b2c3d4e5f601234567\", \"type\": \"clip\"";
        File.WriteAllText(tombstones, partlyWritten);

        sync.NotifyClipDeleted(LiteDB.ObjectId.NewObjectId().ToString());

        Assert.Equal(partlyWritten, File.ReadAllText(tombstones));
    }

    [Fact]
    public async Task TheWatcherDoesNotBringBackASnippetDeletedHere()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        var folder = new SnippetFolder { Title = "Watched" };
        data.CreateFolder(folder);
        var deleted = new SnippetItem { FolderId = folder.Id, Content = "deleted here" };
        data.CreateSnippet(deleted);
        using var other = new SyncService(new OtherMachineSettings(_shared), new DataService(TempDir()));
        var added = new SnippetItem { FolderId = folder.Id, Content = "added there" };

        sync.Start();
        try
        {
            data.DeleteSnippet(deleted.Id.ToString());
            sync.NotifySnippetDeleted(deleted.Id.ToString());
            // After the local delete and its notification, the other machine exports the deleted
            // snippet into the shared folder. The later "added" snippet shows that the watcher has
            // handled the shared folder by then, so its arrival makes the absence of the deleted
            // one meaningful.
            other.ExportSnippet(deleted, folder.Id.ToString());
            await Task.Delay(500);
            other.ExportSnippet(added, folder.Id.ToString());
            // This polls for up to 40 × 100 ms, about 4 seconds, and ends early once the added
            // snippet has been imported.
            for (var i = 0; i < 40 && data.GetSnippet(added.Id.ToString()) == null; i++)
                await Task.Delay(100);
        }
        finally
        {
            sync.Stop();
        }
        Assert.NotNull(data.GetSnippet(added.Id.ToString()));
        Assert.Null(data.GetSnippet(deleted.Id.ToString()));
    }

    [Fact]
    public async Task AnEditReachesTheOtherMachineAndStays()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        var folder = new SnippetFolder { Title = "Letters" };
        data.CreateFolder(folder);
        // The first timestamp is set 60 seconds in the past. Timestamps are whole Unix seconds, so
        // this makes the later edit strictly newer even when both fall within the same second.
        var snippet = new SnippetItem { FolderId = folder.Id, Content = "Dear all,", UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60 };
        data.CreateSnippet(snippet);
        using var otherData = new DataService(TempDir());
        using var other = new SyncService(new OtherMachineSettings(_shared), otherData);
        await sync.SyncNowAsync();
        await other.SyncNowAsync();

        snippet.Content = "Dear team,";
        snippet.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        data.UpdateSnippet(snippet);
        await sync.SyncNowAsync();
        await other.SyncNowAsync();
        // A third sync pulls from the other machine after it has synced. It checks that the older
        // copy does not overwrite the edit made here.
        await sync.SyncNowAsync();

        Assert.Equal("Dear team,", otherData.GetSnippet(snippet.Id.ToString())!.Content);
        Assert.Equal("Dear team,", data.GetSnippet(snippet.Id.ToString())!.Content);
    }

    [Fact]
    public async Task AFolderRenamedHereIsRenamedOnTheOtherMachine()
    {
        var sync = App.GetService<ISyncService>();
        var folder = new SnippetFolder { Title = "Old name", CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60 };
        App.GetService<IDataService>().CreateFolder(folder);
        using var otherData = new DataService(TempDir());
        using var other = new SyncService(new OtherMachineSettings(_shared), otherData);
        await sync.SyncNowAsync();
        await other.SyncNowAsync();

        var vm = App.GetService<SnippetViewModel>();
        vm.SelectedFolder = folder;
        vm.RenameFolderCommand.Execute("New name");
        // No local sync is run after the rename, so the renamed folder must already be in the
        // shared folder by the time the other machine syncs.
        await other.SyncNowAsync();

        Assert.Equal("New name", otherData.GetFolders().Single(f => f.Id == folder.Id).Title);
    }

    [Fact]
    public async Task ClearingClipsOnAllDevicesKeepsTheSnippets()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        var folder = new SnippetFolder { Title = "Kept" };
        data.CreateFolder(folder);
        var snippet = new SnippetItem { FolderId = folder.Id, Content = "kept" };
        data.CreateSnippet(snippet);
        using var otherData = new DataService(TempDir());
        using var other = new SyncService(new OtherMachineSettings(_shared), otherData);
        await sync.SyncNowAsync();
        await other.SyncNowAsync();

        // After clips are cleared for every machine, both sides sync again. The snippets must
        // survive on both.
        sync.ClearSyncData(clearAllMachinesClips: true);
        await other.SyncNowAsync();
        await sync.SyncNowAsync();

        Assert.NotNull(otherData.GetSnippet(snippet.Id.ToString()));
        Assert.NotNull(data.GetSnippet(snippet.Id.ToString()));
    }

    [Fact]
    public async Task StopDuringASyncLeavesThatSyncTheOnlyOneRunning()
    {
        var sync = App.GetService<ISyncService>();
        var entered = 0;
        Task? second = null;
        void OnStatus(object? sender, string status)
        {
            // The counter goes up on every "syncing" status. Only the first one stops the service
            // and starts a second sync from inside the status handler.
            if (status != "syncing" || ++entered > 1) return;
            sync.Stop();
            second = sync.SyncNowAsync();
        }

        sync.SyncStatusChanged += OnStatus;
        try
        {
            await sync.SyncNowAsync();
            await second!;
        }
        finally
        {
            sync.SyncStatusChanged -= OnStatus;
        }
        // A count of one means the sync started during the stop never reported "syncing" while the
        // first one was still running.
        Assert.Equal(1, entered);
    }

    [Fact]
    public async Task ThumbnailsPatchedAfterALateImageAreSaved()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        _mine.Sync.SyncImages = true;
        var otherSettings = new OtherMachineSettings(_shared);
        otherSettings.Settings.Sync.SyncImages = true;
        // Not disposed: a sync starts thumbnail patching in the background, which may still be using it.
        var otherData = new DataService(TempDir());
        using var other = new SyncService(otherSettings, otherData);

        // The other machine shares an image clip and an image snippet whose image file arrives late.
        var png = TestImages.Png(30, 30);
        var clip = new ClipItem { PrimaryType = ClipDataType.Image, DataHash = Guid.NewGuid().ToString("N"), ImagePath = otherData.SaveImage(png) };
        var folder = new SnippetFolder { Title = "Image folder" };
        var snippet = new SnippetItem { FolderId = folder.Id, SnippetType = SnippetType.Image, ImagePath = clip.ImagePath };
        otherData.SaveClip(clip);
        otherData.CreateFolder(folder);
        otherData.CreateSnippet(snippet);
        await other.SyncNowAsync();
        var sharedImage = Path.Combine(_shared, "CopyraSync", "images", Path.GetFileName(clip.ImagePath));
        // Deleting the shared image before the local sync makes the clip and snippet arrive here
        // without their image file. Writing the file back later and syncing again tests that the
        // thumbnails are produced once the image does arrive.
        File.Delete(sharedImage);
        await sync.SyncNowAsync();

        File.WriteAllBytes(sharedImage, png);
        // This adds an unrelated text clip, so the other machine's next sync has something new to
        // share.
        otherData.SaveClip(new ClipItem { TextContent = "next", DataHash = Guid.NewGuid().ToString("N") });
        await other.SyncNowAsync();
        await sync.SyncNowAsync();

        // This polls for up to 100 × 100 ms, about 10 seconds, until both thumbnail paths are set.
        // The thumbnails are patched in the background after the sync returns.
        for (var i = 0; i < 100 && (data.GetClipById(clip.Id.ToString())?.ThumbnailPath == null || data.GetSnippet(snippet.Id.ToString())?.ThumbnailPath == null); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(data.GetClipById(clip.Id.ToString())!.ThumbnailPath));
        Assert.True(File.Exists(data.GetSnippet(snippet.Id.ToString())!.ThumbnailPath));
    }

    [Fact]
    public async Task ThumbnailsPatchedWhenTheWatcherSeesAnImageAreSaved()
    {
        var data = App.GetService<IDataService>();
        var sync = App.GetService<ISyncService>();
        _mine.Sync.SyncImages = true;
        var image = Path.Combine(_shared, "CopyraSync", "images", Guid.NewGuid() + ".png");
        var clip = new ClipItem { PrimaryType = ClipDataType.Image, ImagePath = image };
        data.SaveClip(clip);

        sync.Start();
        try
        {
            // The image file appears in the shared images folder only after the watcher has
            // started, so the watcher has to notice it.
            File.WriteAllBytes(image, TestImages.Png(30, 30));
            for (var i = 0; i < 40 && data.GetClipById(clip.Id.ToString())?.ThumbnailPath == null; i++)
                await Task.Delay(100);
        }
        finally
        {
            sync.Stop();
        }
        Assert.True(File.Exists(data.GetClipById(clip.Id.ToString())!.ThumbnailPath));
    }

    /// <summary>
    /// Creates a new uniquely named directory under the system temp path. It is used both for
    /// shared folders and for the other machine's data folders.
    /// </summary>
    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "copyra-sync-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private sealed class OtherMachineSettings(string sharedFolder) : ISettingsService
    {
        /// <summary>
        /// The fixed machine id "other-machine" gives this endpoint an identity different from the
        /// app's own settings, while it points at the same shared folder.
        /// </summary>
        public AppSettings Settings { get; } = new() { Sync = { Enabled = true, SyncFolderPath = sharedFolder, MachineId = "other-machine" } };
        /// <summary>
        /// The event accessors ignore subscriptions and Save does nothing. Other members return
        /// fixed values or throw NotSupportedException, so any unexpected call makes the test fail.
        /// </summary>
        public event EventHandler<string>? SettingsChanged { add { } remove { } }
        public void Save(bool notify = true) { }
        public void Load() => throw new NotSupportedException();
        public void ResetToDefaults() => throw new NotSupportedException();
        public void SetLaunchAtStartup(bool enabled) => throw new NotSupportedException();
        public bool GetLaunchAtStartup() => false;
        public void AddExcludedApp(ExcludedApp app) => throw new NotSupportedException();
        public void RemoveExcludedApp(string processName) => throw new NotSupportedException();
        public bool IsAppExcluded(string processName) => false;
        public string GetDataDirectory() => throw new NotSupportedException();
        public string GetImagesDirectory() => throw new NotSupportedException();
        public void ExportConfig(string filePath, List<SnippetFolder> snippetFolders) => throw new NotSupportedException();
        public ExportConfig? ImportConfig(string filePath) => throw new NotSupportedException();
    }
}
