/*
 * Checks that orphaned-image cleanup run while sync is on deletes this machine's unreferenced
 * images but leaves images in the shared sync folder. Sync starts on a fresh temp folder, and an
 * image is written under its CopyraSync/images directory. The history is then cleared, so the
 * locally saved image has no clip left.
 */
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

public class DataServiceCleanupTests
{
    private readonly IDataService _data = App.GetService<IDataService>();
    private readonly ISettingsService _settings = App.GetService<ISettingsService>();
    private readonly ISyncService _sync = App.GetService<ISyncService>();

    [Fact]
    public void CleanupWhileSyncIsOnCleansOwnImagesAndKeepsSharedOnes()
    {
        var ownOrphan = _data.SaveImage(TestImages.Png(5, 5));
        var shared = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var sync = _settings.Settings.Sync;
        (sync.Enabled, sync.SyncFolderPath) = (true, shared);
        var othersImage = Path.Combine(shared, "CopyraSync", "images", Guid.NewGuid() + ".png");

        _sync.Start();
        try
        {
            // Written after Start, since File.WriteAllBytes needs the CopyraSync/images directory
            // to exist.
            File.WriteAllBytes(othersImage, TestImages.Png(5, 5));
            _data.ClearClips();
            _data.CleanupOrphanedImages();
        }
        finally
        {
            // Stopping and disabling in finally leaves sync off for the other tests.
            _sync.Stop();
            sync.Enabled = false;
        }
        Assert.True(File.Exists(othersImage));
        Assert.False(File.Exists(ownOrphan));
    }
}
