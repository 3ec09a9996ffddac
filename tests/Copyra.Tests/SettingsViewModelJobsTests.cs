/*
 * Checks what the settings page writes back when its properties change. Setters clamp values, save
 * at once to the settings file and, for sync, start or stop the sync service. Each test first
 * calls InitializeAsync to load the current values into the view model, then reads a fresh
 * SettingsService to prove the file was written. Tests that change a value put it back in finally,
 * since the view model and settings are shared.
 */
using Copyra.Services;
using Copyra.ViewModels;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// What the settings page does through SettingsViewModel and runs here (the config export/import
/// commands open file pickers, which need WinUI).
/// </summary>
public class SettingsViewModelJobsTests
{
    private readonly SettingsViewModel _viewModel = App.GetService<SettingsViewModel>();

    [Fact]
    public async Task AChangedNumberIsKeptInRangeAndSavedToSettingsJson()
    {
        await _viewModel.InitializeAsync();
        // The old value is kept so finally can restore it, which saves it again.
        var before = _viewModel.MaxItemsPerFolder;
        try
        {
            _viewModel.MaxItemsPerFolder = 25;

            // 25 is above the allowed maximum, so 20 is stored both in the page and on disk.
            Assert.Equal(20, _viewModel.MaxItemsPerFolder);
            Assert.Equal(20, new SettingsService().Settings.MaxItemsPerFolder);
        }
        finally
        {
            _viewModel.MaxItemsPerFolder = before;
        }
    }

    [Fact]
    public async Task ATypedDataFolderIsSavedToSettingsJson()
    {
        await _viewModel.InitializeAsync();
        var before = _viewModel.CustomDataDirectory;
        try
        {
            // The restart hint goes to the main window, which these tests have none of.
            _viewModel.CustomDataDirectory = Path.Combine(Path.GetTempPath(), "typed-data");

            // A new SettingsService reads the file, so the setter saved the path at once.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "typed-data"), new SettingsService().Settings.CustomDataDirectory);
        }
        finally
        {
            _viewModel.CustomDataDirectory = before;
        }
    }

    [Fact]
    public async Task TheDatabaseSizeIsReadFromTheCustomDataFolder()
    {
        await _viewModel.InitializeAsync();

        var db = new FileInfo(Path.Combine(App.GetService<IDataService>().DataDirectory, "copyra.db"));
        // The size is the database file's length in KB with at most two decimals; for example,
        // 3000 bytes gives "2.93 KB".
        Assert.Equal($"{db.Length / 1024.0:0.##} KB", _viewModel.DatabaseSize);
    }

    [Fact]
    public async Task ResetPutsTheDefaultsBackInThePageAndTheFile()
    {
        await _viewModel.InitializeAsync();
        _viewModel.FolderCount = 5;
        _viewModel.SelectedThemeIndex = 2;
        // Changed values that the reset must undo.
        _viewModel.SelectedLanguageIndex = 2;

        _viewModel.ResetSettingsCommand.Execute(null);

        // The defaults are 3 folders, the "system" theme and the zh-CN language, both in the page
        // and in the saved file.
        Assert.Equal(3, _viewModel.FolderCount);
        Assert.Equal("system", _viewModel.Theme);
        Assert.Equal("zh-CN", Lang.Current.CurrentLanguage);
        var saved = new SettingsService().Settings;
        Assert.Equal(3, saved.FolderCount);
        Assert.Equal("system", saved.Theme);
    }

    [Fact]
    public async Task TurningSyncOnStartsItAndOffStopsIt()
    {
        var sync = App.GetService<ISyncService>();
        var statuses = new List<string>();
        void Record(object? sender, string status) => statuses.Add(status);
        await _viewModel.InitializeAsync();
        // A fresh temp folder for sync; the path is set before sync is turned on.
        _viewModel.SyncFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // With images already on, turning sync on asks nothing (the question is a WinUI dialog).
        _viewModel.SyncImages = true;

        sync.SyncStatusChanged += Record;
        try
        {
            // Enabling saves Enabled and starts the service, which reports "started"; disabling
            // stops it with "stopped".
            _viewModel.SyncEnabled = true;
            Assert.True(new SettingsService().Settings.Sync.Enabled);
            _viewModel.SyncEnabled = false;
        }
        finally
        {
            sync.SyncStatusChanged -= Record;
            // Stopping again in finally keeps sync from being left running if an assertion fails.
            sync.Stop();
        }
        Assert.Equal(new[] { "started", "stopped" }, statuses);
        Assert.False(new SettingsService().Settings.Sync.Enabled);
    }
}
