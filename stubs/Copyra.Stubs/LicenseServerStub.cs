// Stand-in for the licence server that ApiEndpoints.GetLicenseBaseUrls names: the five POST paths LicenseService
// calls, camelCase JSON. It remembers each machine fingerprint's first trial date (in a JSON file given at start),
// refuses every activation with INVALID_KEY and never issues a certificate.
using System.Net;
using System.Text.Json;

namespace Copyra.Stubs;

public sealed class LicenseServerStub : StubServer
{
    private readonly string _trialsFile;
    private readonly Dictionary<string, DateTime> _trials;
    private readonly object _lock = new();

    /// <param name="trialsFile">fingerprint -> first trial date (UTC); read at start, written on each new trial</param>
    public LicenseServerStub(string trialsFile, int port = 0) : base(port)
    {
        _trialsFile = trialsFile;
        _trials = File.Exists(trialsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(trialsFile), Json) ?? new()
            : new();
    }

    protected override (int Status, string Body) Handle(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST")
            return (404, Error("NOT_FOUND", "Not found"));

        var body = JsonSerializer.Deserialize<RequestBody>(request.InputStream, Json) ?? new RequestBody();
        var fingerprint = body.MachineFingerprint ?? "";

        lock (_lock)
        {
            switch (request.Url!.AbsolutePath)
            {
                case "/api/machine/status":
                    return _trials.TryGetValue(fingerprint, out var started)
                        ? (200, JsonSerializer.Serialize(new { status = "trial", trialStartedAt = started }, Json))
                        : (200, JsonSerializer.Serialize(new { status = "new", trialStartedAt = (DateTime?)null }, Json));

                case "/api/trial/register":
                    var isNew = !_trials.ContainsKey(fingerprint);
                    if (isNew)
                    {
                        _trials[fingerprint] = DateTime.UtcNow;
                        File.WriteAllText(_trialsFile, JsonSerializer.Serialize(_trials, Json));
                    }
                    return (200, JsonSerializer.Serialize(new { trialStartedAt = _trials[fingerprint], isNew }, Json));

                // No key is ever valid here, so no machine is ever bound to one.
                case "/api/activate":
                case "/api/deactivate":
                case "/api/license/validate":
                    return (400, Error("INVALID_KEY", "Invalid license key"));

                default:
                    return (404, Error("NOT_FOUND", "Not found"));
            }
        }
    }

    private static string Error(string code, string message) => JsonSerializer.Serialize(new { code, message }, Json);

    private sealed class RequestBody
    {
        public string? LicenseKey { get; set; }
        public string? MachineFingerprint { get; set; }
    }
}
