using System.Net;
using Copyra.Models;
using Copyra.Services;
using Copyra.Stubs;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// The licence check App runs at start (App.NeedsActivationAtStart), with the program's LicenseService
/// against the licence stand-in on a free loopback port.
/// </summary>
public class AppLicenseCheckTests : IDisposable
{
    private readonly ILicenseService _license = App.GetService<ILicenseService>();
    private readonly string _trialsFile = Path.Combine(Path.GetTempPath(), "copyra-trials-" + Guid.NewGuid().ToString("N") + ".json");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", TestSetup.ClosedUrl);
        File.Delete(_trialsFile);
    }

    [Fact]
    public async Task AnExpiredTrialOrARevokedKeyBlocksTheStartAndATrialPasses()
    {
        try
        {
            // The server's trial date replaces the local one.
            Assert.True(await StartWithServerTrial(DateTime.UtcNow.AddDays(-31)));
            Assert.Equal(LicenseStatus.TrialExpired, _license.Status);

            // A network failure keeps the local state.
            Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", TestSetup.ClosedUrl);
            Assert.True(await App.NeedsActivationAtStart(_license));

            using (var revoked = new RevokedServer())
            {
                Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", revoked.Url);
                Assert.True(await App.NeedsActivationAtStart(_license));
                Assert.Equal(LicenseStatus.Revoked, _license.Status);
            }

            Assert.False(await StartWithServerTrial(DateTime.UtcNow.AddDays(-29)));
            Assert.Equal(LicenseStatus.Trial, _license.Status);
        }
        finally
        {
            // Back to a trial started now, as the other tests find the service.
            await StartWithServerTrial(DateTime.UtcNow);
        }
    }

    [Fact]
    public async Task TheStartCheckRegistersThisMachinesTrial()
    {
        using (var server = new LicenseServerStub(_trialsFile))
        {
            Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", server.Url);
            Assert.False(await App.NeedsActivationAtStart(_license));
        }
        Assert.Contains(_license.GetMachineFingerprint(), File.ReadAllText(_trialsFile));
    }

    private async Task<bool> StartWithServerTrial(DateTime started)
    {
        File.WriteAllText(_trialsFile, $"{{\"{_license.GetMachineFingerprint()}\":\"{started:O}\"}}");
        using var server = new LicenseServerStub(_trialsFile);
        Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", server.Url);
        return await App.NeedsActivationAtStart(_license);
    }

    /// <summary>A licence server that answers every machine status with "revoked".</summary>
    private sealed class RevokedServer() : StubServer(0)
    {
        protected override (int Status, string Body) Handle(HttpListenerRequest request) => (200, "{\"status\":\"revoked\"}");
    }
}
