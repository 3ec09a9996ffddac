/*
 * Checks the trial and activation logic of LicenseService against a LicenseServerStub on loopback.
 * The service takes the server address from COPYRA_LICENSE_URL, so StartServer sets it and Dispose
 * resets it to TestSetup.ClosedUrl. A test that starts no server therefore reaches a closed port.
 * Each instance has its own trials file, mapping a machine fingerprint to the trial start the
 * server reports.
 */
using Copyra.Models;
using Copyra.Services;
using Copyra.Stubs;
using Xunit;

namespace Copyra.Tests;

/// <summary>
/// LicenseService against the licence stand-in (stubs/) on a free loopback port; each test points
/// COPYRA_LICENSE_URL at its stand-in and Dispose points it back at the closed port.
/// </summary>
public class LicenseServiceTests : IDisposable
{
    private readonly ILicenseService _license = App.GetService<ILicenseService>();
    /// <summary>
    /// A GUID in the name keeps separate instances from sharing a trials file.
    /// </summary>
    private readonly string _trialsFile = Path.Combine(Path.GetTempPath(), "copyra-trials-" + Guid.NewGuid().ToString("N") + ".json");

    private LicenseServerStub StartServer()
    {
        var server = new LicenseServerStub(_trialsFile);
        Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", server.Url);
        return server;
    }

    public void Dispose()
    {
        // xUnit calls Dispose after each test, so no server URL outlives its test; File.Delete
        // does nothing when the file was never written.
        Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", TestSetup.ClosedUrl);
        File.Delete(_trialsFile);
    }

    [Fact]
    public void FirstStartBeginsAThirtyDayTrial()
    {
        var license = App.GetService<ILicenseService>();

        Assert.Equal(LicenseStatus.Trial, license.Status);
        // A new trial counts 30 days and carries no licence.
        Assert.Equal(30, license.TrialDaysRemaining);
        Assert.Null(license.CurrentLicense);
    }

    [Fact]
    public async Task ActivationWithAnyKeyIsRefusedAndLeavesTheStatus()
    {
        using var server = StartServer();
        var before = _license.Status;

        // The key is padded with spaces; the server refuses it all the same, and the status and
        // licence stay as they were.
        var result = await _license.ActivateOnline(" abcd-efgh-ijkl-mnop ");

        Assert.False(result.Success);
        Assert.Equal(ActivationError.InvalidKey, result.Error);
        Assert.Equal(Lang.Get("License_InvalidKey"), result.ErrorMessage);
        Assert.Equal(before, _license.Status);
        Assert.Null(_license.CurrentLicense);
    }

    [Fact]
    public async Task AnUnreachableServerGivesTheNetworkError()
    {
        // No server is started, so the URL still points at the closed port and both calls fail
        // with the localized network error.
        var activation = await _license.ActivateOnline("ABCD-EFGH-IJKL-MNOP");
        Assert.Equal(ActivationError.NetworkError, activation.Error);
        Assert.Equal(Lang.Get("License_NetworkError"), activation.ErrorMessage);

        var status = await _license.CheckMachineStatusOnline();
        Assert.False(status.Success);
        Assert.Equal(Lang.Get("License_NetworkError"), status.ErrorMessage);
    }

    [Fact]
    public async Task MachineStatusAppliesTheServersTrialStart()
    {
        // Ten days and one hour back: 30 minus 10 whole days leaves 20 remaining, so the extra
        // part of a day does not cost a day.
        var started = DateTime.UtcNow.AddDays(-10).AddHours(-1);
        try
        {
            WriteTrial(started);
            using var server = StartServer();

            var result = await _license.CheckMachineStatusOnline();

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(LicenseStatus.Trial, _license.Status);
            Assert.Equal(20, _license.TrialDaysRemaining);

            // A trial registered again keeps the server's first date.
            var trial = await _license.RegisterOrRestoreTrial();
            Assert.Equal(started, trial.TrialStartedAt);
        }
        finally
        {
            // Back to a trial started now, as the other tests find the service.
            WriteTrial(DateTime.UtcNow);
            using var fresh = StartServer();
            await _license.CheckMachineStatusOnline();
        }
    }

    /// <summary>
    /// Writes a JSON object mapping this machine's fingerprint to the start time in round-trip
    /// ("O") form; the doubled braces are literal braces in the interpolated string.
    /// </summary>
    private void WriteTrial(DateTime started) =>
        File.WriteAllText(_trialsFile, $"{{\"{_license.GetMachineFingerprint()}\":\"{started:O}\"}}");
}
