/*
 * Checks SettingsService persistence: saving and reloading through a new instance, and exporting
 * the config with its snippet images to a zip and importing it back. It also covers the
 * case-insensitive excluded-app list and reset to defaults. The sync MachineId belongs to the
 * machine, so it survives both import and reset.
 */
using System.IO.Compression;
using Copyra.Models;
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

public class SettingsServiceTests
{
    private readonly ISettingsService _settings = App.GetService<ISettingsService>();

    [Fact]
    public void SavedSettingsAreLoadedByTheNextStart()
    {
        // A new SettingsService reads the saved file, so both values must come back from disk.
        _settings.Settings.MaxItemsPerFolder = 7;
        _settings.Settings.HotKeys.HistoryMenu = new HotKeyCombination { Modifiers = ModifierKeys.Control, Key = VirtualKey.D5 };
        _settings.Save();

        var reloaded = new SettingsService().Settings;
        Assert.Equal(7, reloaded.MaxItemsPerFolder);
        // Control with the D5 key is written as "Ctrl+5".
        Assert.Equal("Ctrl+5", reloaded.HotKeys.HistoryMenu.ToString());
    }

    [Fact]
    public void ConfigExportsToZipAndImportsBackKeepingThisMachinesValues()
    {
        var data = App.GetService<IDataService>();
        var image = data.SaveImage(TestImages.Png(4, 4));
        // The snippet folder exists only in memory; its image is saved through the data service so
        // the export has a file to pack.
        var folder = new SnippetFolder { Title = "Cfg", Snippets = [new SnippetItem { Title = "pic", SnippetType = SnippetType.Image, ImagePath = image }] };
        _settings.Settings.Theme = "dark";
        _settings.Settings.Sync.MachineId = "this-machine";
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");

        _settings.ExportConfig(zip, [folder]);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.NotNull(archive.GetEntry("images/" + Path.GetFileName(image)));

        _settings.Settings.Theme = "light";
        _settings.Settings.Sync.MachineId = "kept";
        // Changed after the export: the import sets Theme back to "dark", but MachineId keeps this
        // machine's value.
        var imported = _settings.ImportConfig(zip)!;

        Assert.Equal("dark", _settings.Settings.Theme);
        Assert.Equal("kept", _settings.Settings.Sync.MachineId);
        var importedImage = imported.SnippetFolders![0].Snippets[0].ImagePath!;
        Assert.True(File.Exists(importedImage));
        // The imported image is placed at a new path, not the one it was exported from.
        Assert.NotEqual(image, importedImage);
    }

    [Fact]
    public void ExcludedAppsMatchProcessNamesIgnoringCase()
    {
        _settings.AddExcludedApp(new ExcludedApp { ProcessName = "Notepad", DisplayName = "Notepad" });
        // The second entry differs only in case and is not added again.
        _settings.AddExcludedApp(new ExcludedApp { ProcessName = "NOTEPAD" });

        Assert.Single(_settings.Settings.ExcludedApps, a => a.ProcessName.Equals("notepad", StringComparison.OrdinalIgnoreCase));
        Assert.True(_settings.IsAppExcluded("notepad"));

        // Removal also matches ignoring case.
        _settings.RemoveExcludedApp("notepad");
        Assert.False(_settings.IsAppExcluded("Notepad"));
    }

    [Fact]
    public void ResetToDefaultsKeepsTheSyncMachineId()
    {
        _settings.Settings.Sync.MachineId = "this-machine";
        // Reset clears the folder path to empty but keeps the machine Id.
        _settings.Settings.Sync.SyncFolderPath = "elsewhere";

        _settings.ResetToDefaults();

        Assert.Equal("this-machine", _settings.Settings.Sync.MachineId);
        Assert.Equal(string.Empty, _settings.Settings.Sync.SyncFolderPath);
    }
}
