/*
 * Tests the update service's version check against a local UpdateServerStub that serves a JSON
 * file written by the test. StartServer points the COPYRA_VERSION_URL environment variable at the
 * stub. The service is taken from the app before that, so these tests rely on it reading the
 * variable on each check. Dispose points the variable away again and deletes the file.
 */
using Copyra.Services;
using Copyra.Stubs;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// UpdateService against the update stand-in (stubs/) on a free loopback port, serving a version
/// file the test writes.
/// </summary>
public class UpdateServiceTests : IDisposable
{
    private readonly IUpdateService _update = App.GetService<IUpdateService>();
    private readonly string _versionFile = Path.Combine(Path.GetTempPath(), "copyra-version-" + Guid.NewGuid().ToString("N") + ".json");

    private UpdateServerStub StartServer()
    {
        var server = new UpdateServerStub(_versionFile);
        // Environment variables are process-wide, so this redirects every later update check,
        // including checks made by other tests, until Dispose resets it.
        Environment.SetEnvironmentVariable("COPYRA_VERSION_URL", server.VersionUrl);
        return server;
    }

    private void Serve(string version) => File.WriteAllText(_versionFile,
        $"{{\"version\":\"{version}\",\"downloadUrl\":\"http://127.0.0.1/Copyra-{version}.zip\",\"releaseNotes\":\"notes\"}}");

    public void Dispose()
    {
        // This resets the variable to TestSetup.ClosedUrl followed by "version.json" and deletes
        // the file written for this test.
        Environment.SetEnvironmentVariable("COPYRA_VERSION_URL", TestSetup.ClosedUrl + "version.json");
        File.Delete(_versionFile);
    }

    [Fact]
    public async Task ANewerVersionIsReportedAndAnEqualOneIsTheLatest()
    {
        using var server = StartServer();
        var current = Version.Parse(_update.CurrentVersion);
        // This moves up one minor version, for example 1.4.2 becomes 1.5.0, so it always compares
        // as newer.
        var newer = new Version(current.Major, current.Minor + 1, 0).ToString();

        Serve(newer);
        var result = await _update.CheckForUpdateAsync();
        Assert.Null(result.ErrorMessage);
        Assert.True(result.HasUpdate);
        Assert.Equal(newer, result.LatestVersion);
        Assert.Equal($"http://127.0.0.1/Copyra-{newer}.zip", result.DownloadUrl);
        Assert.Equal("notes", result.ReleaseNotes);

        Serve(_update.CurrentVersion);
        result = await _update.CheckForUpdateAsync();
        Assert.Null(result.ErrorMessage);
        Assert.False(result.HasUpdate);
    }

    [Fact]
    public async Task FailuresGiveTheNetworkOrCheckFailedMessage()
    {
        // No server has been started yet, so the variable still holds its earlier value, and the
        // test expects the network error message from it.
        var unreachable = await _update.CheckForUpdateAsync();
        Assert.Equal(Lang.Get("Update_NetworkError"), unreachable.ErrorMessage);

        using var server = StartServer();
        Serve("not-a-version");
        var bad = await _update.CheckForUpdateAsync();
        Assert.False(bad.HasUpdate);
        Assert.Equal(Lang.Get("Update_CheckFailed"), bad.ErrorMessage);
    }
}
