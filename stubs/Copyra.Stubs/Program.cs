// Runs a stand-in from the command line until Enter is pressed:
//   dotnet run --project stubs/Copyra.Stubs -- license PORT TRIALS.json
//   dotnet run --project stubs/Copyra.Stubs -- update PORT VERSION.json
using Copyra.Stubs;

if (args.Length != 3 || !int.TryParse(args[1], out var port) || args[0] is not ("license" or "update"))
{
    Console.Error.WriteLine("usage: Copyra.Stubs license|update PORT FILE");
    return 2;
}

using StubServer server = args[0] == "license" ? new LicenseServerStub(args[2], port) : new UpdateServerStub(args[2], port);
Console.WriteLine(args[0] == "license"
    ? $"COPYRA_LICENSE_URL={server.Url}"
    : $"COPYRA_VERSION_URL={((UpdateServerStub)server).VersionUrl}");
Console.ReadLine();
return 0;
