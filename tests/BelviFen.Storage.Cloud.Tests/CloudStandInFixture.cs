using BelviFen.CloudStandIn;
using Microsoft.AspNetCore.Builder;

namespace BelviFen.Storage.Cloud.Tests;

/// <summary>
/// One cloud stand-in per test run on a free loopback port over a temp folder; the environment
/// variables point the OneDrive and Google Drive code at it.
/// </summary>
public sealed class CloudStandInFixture : IAsyncLifetime
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "belvifen-cloud-tests-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        _app = CloudStandInServer.Create(0, _data);
        await _app.StartAsync();
        foreach (var (name, value) in CloudStandInServer.Environment(CloudStandInServer.BaseAddress(_app))) Environment.SetEnvironmentVariable(name, value);
    }

    public async Task DisposeAsync()
    {
        foreach (var name in CloudStandInServer.Environment(new Uri("http://127.0.0.1/")).Keys) Environment.SetEnvironmentVariable(name, null);
        if (_app is not null) await _app.DisposeAsync();
        Directory.Delete(_data, true);
    }

    /// <summary>Follows the authorize URI to the stand-in and returns the loopback callback.</summary>
    public static async Task<Uri> AuthorizeAsync(Uri authorizationUri)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(authorizationUri);
        return response.Headers.Location!;
    }
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudStandInFixture>;
