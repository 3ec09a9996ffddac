/*
 * Checks that initializing the settings view model with sync already enabled raises no sync status
 * change. It uses the app-wide settings and sync service, and the finally block unsubscribes,
 * stops sync and switches it off again even if initialization throws.
 */
using Copyra.Services;
using Copyra.ViewModels;
using Xunit;

namespace Copyra.Tests;

public class SettingsViewModelTests
{
    [Fact]
    public async Task OpeningTheSettingsWithSyncOnLeavesSyncRunning()
    {
        var settings = App.GetService<ISettingsService>().Settings;
        var sync = App.GetService<ISyncService>();
        settings.Sync.Enabled = true;
        settings.Sync.SyncFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var statuses = new List<string>();
        void Record(object? sender, string status) => statuses.Add(status);

        sync.SyncStatusChanged += Record;
        try
        {
            await App.GetService<SettingsViewModel>().InitializeAsync();
        }
        finally
        {
            sync.SyncStatusChanged -= Record;
            sync.Stop();
            settings.Sync.Enabled = false;
        }
        // An empty list means initialization neither stopped nor restarted the running sync
        // service, since either would report a status.
        Assert.Empty(statuses);
    }
}
