using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Copyra.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder before any service is
/// resolved, so the tests never touch a real profile; the services are the program's singletons.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "copyra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
