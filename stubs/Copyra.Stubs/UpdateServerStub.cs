// Stand-in for the update server that ApiEndpoints.GetVersionJsonUrls names: GET .../version.json answers with the
// version JSON (version, downloadUrl, releaseNotes) read from the file given at start, as it is at each request.
using System.Net;

namespace Copyra.Stubs;

public sealed class UpdateServerStub : StubServer
{
    private readonly string _versionFile;

    public UpdateServerStub(string versionFile, int port = 0) : base(port)
    {
        _versionFile = versionFile;
    }

    /// <summary>The address to put in COPYRA_VERSION_URL.</summary>
    public string VersionUrl => Url + "version.json";

    protected override (int Status, string Body) Handle(HttpListenerRequest request)
    {
        if (request.HttpMethod != "GET" || request.Url!.AbsolutePath != "/version.json" || !File.Exists(_versionFile))
            return (404, "{}");
        return (200, File.ReadAllText(_versionFile));
    }
}
