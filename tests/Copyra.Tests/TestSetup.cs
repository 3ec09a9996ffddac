using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Copyra.Tests;

/// <summary>
/// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a fresh folder before any service is
/// resolved, so the tests never touch a real profile; the services are the program's singletons.
/// The licence and update URLs point at a closed loopback port, so no test reaches the real hosts;
/// a test that needs a server starts a stand-in from stubs/ and points the URL at it.
/// </summary>
internal static class TestSetup
{
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "copyra-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("COPYRA_LICENSE_URL", ClosedUrl);
        Environment.SetEnvironmentVariable("COPYRA_VERSION_URL", ClosedUrl + "version.json");
        // The database lives in a custom data folder, as after a user picks one; the data service
        // is made at once, so a later reset of settings.json cannot move it back.
        Directory.CreateDirectory(Path.Combine(dir, "Copyra"));
        File.WriteAllText(Path.Combine(dir, "Copyra", "settings.json"), System.Text.Json.JsonSerializer.Serialize(new { customDataDirectory = Path.Combine(dir, "data") }));
        App.GetService<Copyra.Services.IDataService>();
    }

    /// <summary>A loopback address nothing listens on.</summary>
    internal static readonly string ClosedUrl = GetClosedUrl();

    private static string GetClosedUrl()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }
}
