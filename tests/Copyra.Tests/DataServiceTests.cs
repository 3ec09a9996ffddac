/*
 * Exercises the data service directly. It covers clip folders that page the history by recency,
 * moving a clip into the active folder, pruning, snippet ordering and search, verbatim text
 * storage, and image files with their cleanup. The service and its database are shared, so the
 * folder test clears the history before it starts.
 */
using Copyra.Models;
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

public class DataServiceTests
{
    private readonly IDataService _data = App.GetService<IDataService>();

    [Fact]
    public void ClipFoldersPageTheHistoryAndTrackTheActiveFolder()
    {
        _data.ClearClips();
        // Three folders of two clips each; a folder's name gives the history positions it covers,
        // and exactly one folder is active.
        _data.EnsureClipFoldersExist(3, 2);
        var folders = _data.GetClipFolders().ToList();
        Assert.Equal(new[] { "1 - 2", "3 - 4", "5 - 6" }, folders.Select(f => f.Name));
        Assert.Single(folders, f => f.IsActive);

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // UpdatedAt now−10+i makes t4 the newest, so by position the folders hold [t4 t3] [t2 t1]
        // [t0].
        var clips = Enumerable.Range(0, 5).Select(i => new ClipItem { TextContent = $"t{i}", UpdatedAt = now - 10 + i }).ToList();
        clips.ForEach(_data.SaveClip);

        var second = _data.GetClipFolderWithItems(folders[1].Id.ToString(), 2)!;
        Assert.Equal(new[] { "t2", "t1" }, second.Items.Select(c => c.TextContent));

        // Moving t0 puts it first in the active folder (folders[0], as the next assertions show)
        // and counts one use.
        _data.MoveClipToActiveFolder(clips[0].Id.ToString());
        var first = _data.GetClipFolderWithItems(folders[0].Id.ToString(), 2)!;
        Assert.Equal("t0", first.Items[0].TextContent);
        Assert.Equal(1, first.Items[0].UseCount);

        _data.SetActiveClipFolder(folders[2].Id.ToString());
        Assert.Equal(folders[2].Id, _data.GetActiveClipFolder()!.Id);

        // Order is now t0 t4 t3 t2 t1; keeping 3 leaves t0 t4 t3, so t1 is among the clips
        // removed.
        _data.CleanupOldClips(3);
        Assert.Equal(3, _data.GetClipCount());
        Assert.DoesNotContain(_data.GetClips(), c => c.TextContent == "t1");
    }

    [Fact]
    public void SnippetsAreCreatedReorderedAndSearched()
    {
        var folder = new SnippetFolder { Title = "Reorder" };
        _data.CreateFolder(folder);
        var a = new SnippetItem { FolderId = folder.Id, Title = "alpha", Content = "needle-one" };
        var b = new SnippetItem { FolderId = folder.Id, Title = "beta", Content = "other" };
        _data.CreateSnippet(a);
        _data.CreateSnippet(b);

        // The Id list gives the new order: b before a.
        _data.ReorderSnippets(folder.Id.ToString(), new[] { b.Id.ToString(), a.Id.ToString() });
        Assert.Equal(new[] { "beta", "alpha" }, _data.GetSnippets(folder.Id.ToString()).Select(s => s.Title));

        // Search ignores case, and a whitespace-only query returns no snippets.
        Assert.Contains(_data.SearchSnippets("NEEDLE-ONE"), s => s.Id == a.Id);
        Assert.Empty(_data.SearchSnippets(" "));
    }

    [Fact]
    public void SnippetAndClipTextKeepItsWhitespace()
    {
        // Leading spaces and a trailing newline must come back unchanged from both the snippet and
        // the clip store.
        const string text = "    for (;;) {}\n";
        var snippet = new SnippetItem { Content = text };
        _data.CreateSnippet(snippet);
        var clip = new ClipItem { TextContent = text };
        _data.SaveClip(clip);

        Assert.Equal(text, _data.GetSnippet(snippet.Id.ToString())!.Content);
        Assert.Equal(text, _data.GetClipById(clip.Id.ToString())!.TextContent);
    }

    [Fact]
    public void ImagesAndThumbnailsAreStoredAndOrphansRemoved()
    {
        var png = TestImages.Png(40, 20);
        var image = _data.SaveImage(png);
        // A 40×20 image fitted into 10×10 keeps its 2:1 shape, so the thumbnail is 10×5.
        var thumb = _data.SaveThumbnail(png, 10, 10);
        Assert.Equal(png, _data.LoadImage(image));
        using (var loaded = SixLabors.ImageSharp.Image.Load(thumb))
            Assert.Equal((10, 5), (loaded.Width, loaded.Height));

        // Only the full image is referenced by a clip, so cleanup keeps it and deletes the
        // thumbnail; LoadImage then gives null for the missing file.
        var kept = new ClipItem { ImagePath = image, PrimaryType = ClipDataType.Image };
        _data.SaveClip(kept);
        _data.CleanupOrphanedImages();
        Assert.True(File.Exists(image));
        Assert.False(File.Exists(thumb));
        Assert.Null(_data.LoadImage(thumb));
    }
}
