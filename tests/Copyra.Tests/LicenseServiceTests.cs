using Copyra.Models;
using Copyra.Services;
using Xunit;

namespace Copyra.Tests;

public class LicenseServiceTests
{
    [Fact]
    public void FirstStartBeginsAThirtyDayTrial()
    {
        var license = App.GetService<ILicenseService>();

        Assert.Equal(LicenseStatus.Trial, license.Status);
        Assert.Equal(30, license.TrialDaysRemaining);
        Assert.Null(license.CurrentLicense);
    }
}
