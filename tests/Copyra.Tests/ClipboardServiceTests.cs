/*
 * Checks how ClipboardService turns clipboard content into clip items and how AddClip stores them.
 * BuildClip picks the primary type and metadata from text, RTF, HTML, image bytes or file paths,
 * and returns null when the settings exclude that kind. AddClip then applies the excluded-app
 * list, deduplication and the folder capacity, saves the clip through the data service and raises
 * ClipboardChanged. The services are shared, so each test relies on the constructor's reset.
 */
using Copyra.Models;
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// What the clipboard service does with content read from the clipboard (the reading itself is
/// WinRT and runs on Windows only).
/// </summary>
public class ClipboardServiceTests
{
    private readonly ClipboardService _clipboard = (ClipboardService)App.GetService<IClipboardService>();
    private readonly ISettingsService _settingsService = App.GetService<ISettingsService>();
    private readonly IDataService _data = App.GetService<IDataService>();
    private readonly AppSettings _settings;

    public ClipboardServiceTests()
    {
        // xUnit builds a new instance for every test, so this reset runs before each one: 3
        // folders of 10 items, deduplication and overwrite on, default store types and an empty
        // history.
        _settings = _settingsService.Settings;
        _settings.FolderCount = 3;
        _settings.MaxItemsPerFolder = 10;
        _settings.DeduplicateContent = true;
        _settings.OverwriteSameHistory = true;
        _settings.StoreTypes = new StoreTypeSettings();
        _data.ClearClips();
    }

    /// <summary>
    /// Passes no image, no file list and a false last flag; the ! holds because text is stored
    /// under the default store types set in the constructor.
    /// </summary>
    private ClipItem Text(string text, string? rtf = null, string? html = null) =>
        _clipboard.BuildClip(text, rtf, html, null, null, false)!;

    [Fact]
    public void ClipsAreClassifiedStoredAndAnnounced()
    {
        // The surrounding space and newline are trimmed before the colour check, so the value
        // comes back as "#FF8800" while the clip stays plain text.
        var color = Text(" #FF8800\n");
        Assert.Equal(ClipDataType.Text, color.PrimaryType);
        Assert.True(color.IsColorCode);
        Assert.Equal("#FF8800", color.ColorValue);
        Assert.Equal(ClipDataType.Url, Text("https://example.com/a").PrimaryType);
        // With both RTF and HTML present the clip counts as rich text; HTML alone gives Html.
        Assert.Equal(ClipDataType.RichText, Text("x", rtf: "{\\rtf1 x}", html: "<b>x</b>").PrimaryType);
        Assert.Equal(ClipDataType.Html, Text("x", html: "<b>x</b>").PrimaryType);
        // Five hex digits do not make a colour code.
        Assert.False(Text("#12345").IsColorCode);
        // The hash depends on the content only, so another machine computes the same one.
        Assert.Equal(Text("same").DataHash, Text("same").DataHash);

        var files = _clipboard.BuildClip(null, null, null, null, new[] { "/a/x.txt", "/a/y.txt" }, false)!;
        Assert.Equal(ClipDataType.Files, files.PrimaryType);
        // Two paths make a Files clip whose title is the localized Clip_FilesDesc text filled with
        // the count 2.
        Assert.Equal(Lang.Format("Clip_FilesDesc", 2), files.Title);

        ClipItem? announced = null;
        // The handler is attached only around this AddClip, so it records just this clip.
        _clipboard.ClipboardChanged += Record;
        _clipboard.AddClip(color);
        _clipboard.ClipboardChanged -= Record;
        Assert.Same(color, announced);
        Assert.Equal(color.Id, _clipboard.GetHistory(1).Single().Id);

        void Record(object? sender, ClipItem item) => announced = item;
    }

    [Fact]
    public void DuplicatesFollowTheDeduplicationSettings()
    {
        var first = Text("dup");
        var other = Text("other");
        _clipboard.AddClip(first);
        _clipboard.AddClip(other);
        // Pushing both times back (first by 100 s, other by 50 s) fixes the order: other is the
        // newest and first the older one.
        first.UpdatedAt -= 100;
        other.UpdatedAt -= 50;
        _data.UpdateClip(first);
        _data.UpdateClip(other);

        _settings.OverwriteSameHistory = false;
        // With overwrite off a repeated text is dropped, so "other" stays on top and the count is
        // still 2, as checked below.
        _clipboard.AddClip(Text("dup"));
        Assert.Equal("other", _clipboard.GetHistory(1).Single().TextContent);

        _settings.OverwriteSameHistory = true;
        // With overwrite on, the stored "dup" moves to the top instead of a new row being added:
        // still 2 clips, and the newest is first's Id.
        _clipboard.AddClip(Text("dup"));
        Assert.Equal(2, _data.GetClipCount());
        Assert.Equal(first.Id, _clipboard.GetHistory(1).Single().Id);

        _settings.DeduplicateContent = false;
        // With deduplication off the same text goes in as a third clip.
        _clipboard.AddClip(Text("dup"));
        Assert.Equal(3, _data.GetClipCount());
    }

    [Fact]
    public void ExcludedAppsDisabledTypesAndCapacityLimitTheHistory()
    {
        _settingsService.AddExcludedApp(new ExcludedApp { ProcessName = "vault" });
        try
        {
            var secret = Text("password");
            secret.SourceApp = "Vault";
            // The excluded process name "vault" matches the source app "Vault" regardless of case,
            // so nothing is saved.
            _clipboard.AddClip(secret);
            Assert.Equal(0, _data.GetClipCount());
        }
        finally
        {
            // Removing the entry in finally keeps it out of the shared settings even if the
            // assertion fails.
            _settingsService.RemoveExcludedApp("vault");
        }

        _settings.StoreTypes.Image = false;
        _settings.StoreTypes.Folders = false;
        // With images off an image clip yields null; with folders off a path list flagged as
        // folders (last argument true) yields null, while plain files still pass.
        Assert.Null(_clipboard.BuildClip(null, null, null, TestImages.Png(4, 4), null, false));
        Assert.Null(_clipboard.BuildClip(null, null, null, null, new[] { "/a" }, true));
        Assert.NotNull(_clipboard.BuildClip(null, null, null, null, new[] { "/a/x.txt" }, false));

        _settings.FolderCount = 3;
        _settings.MaxItemsPerFolder = 1;
        // Capacity is 3 folders × 1 item = 3, so the fourth clip pushes one out and the count
        // stays 3.
        foreach (var text in new[] { "c1", "c2", "c3", "c4" })
            _clipboard.AddClip(Text(text));
        Assert.Equal(3, _data.GetClipCount());
    }
}
