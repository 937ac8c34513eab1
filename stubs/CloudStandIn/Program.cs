// Stand-in for the Microsoft sign-in and Graph, Google sign-in and Drive v3 servers and the licence
// API (see CloudStandInServer). Usage: CloudStandIn <port> [data folder]; the folder defaults to
// BELVIFEN_CLOUD_STANDIN_DATA, else belvifen-cloud-standin under the temp folder.
using BelviFen.CloudStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Usage: CloudStandIn <port> [data folder]");
    return 2;
}
var data = args.Length > 1 ? args[1]
    : Environment.GetEnvironmentVariable("BELVIFEN_CLOUD_STANDIN_DATA") is { Length: > 0 } folder ? folder
    : Path.Combine(Path.GetTempPath(), "belvifen-cloud-standin");
await using var app = CloudStandInServer.Create(port, data);
await app.StartAsync();
Console.WriteLine($"Cloud stand-in on {CloudStandInServer.BaseAddress(app)}, data in {Path.GetFullPath(data)}. Point BelviFen here with:");
foreach (var (name, value) in CloudStandInServer.Environment(CloudStandInServer.BaseAddress(app))) Console.WriteLine($"{name}={value}");
await app.WaitForShutdownAsync();
return 0;
