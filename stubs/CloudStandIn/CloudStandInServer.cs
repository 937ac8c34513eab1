// Stand-in for the cloud servers the OneDrive and Google Drive code talks to: Microsoft sign-in and
// Graph, Google sign-in and Drive v3, and the licence API (which always refuses), all on one
// loopback port. Each part maps its own routes here, so another API is one more Map call.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace BelviFen.CloudStandIn;

public static class CloudStandInServer
{
    /// <summary>The one OneDrive drive this stand-in serves.</summary>
    private const string DriveId = "5a7d1e0c0ffee001";

    /// <summary>Builds the server on 127.0.0.1:port (0 picks a free port) over a data folder.</summary>
    public static WebApplication Create(int port, string dataFolder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => { options.Listen(IPAddress.Loopback, port); options.Limits.MaxRequestBodySize = null; });
        var app = builder.Build();
        Directory.CreateDirectory(dataFolder);
        var microsoft = new TokenIssuer(Path.Combine(dataFolder, "microsoft-tokens.json"));
        app.MapGet("/microsoft/authorize", (HttpRequest request) => microsoft.Authorize(request));
        app.MapPost("/microsoft/token", (HttpRequest request) => microsoft.TokenAsync(request, requireSecret: false));
        new GraphApi(new ItemStore(Path.Combine(dataFolder, "onedrive"), DriveId.ToUpperInvariant() + "!"), microsoft, DriveId).Map(app);
        var google = new TokenIssuer(Path.Combine(dataFolder, "google-tokens.json"));
        app.MapGet("/google/auth", (HttpRequest request) => google.Authorize(request));
        app.MapPost("/google/token", (HttpRequest request) => google.TokenAsync(request, requireSecret: true));
        new DriveApi(new ItemStore(Path.Combine(dataFolder, "googledrive"), ""), google).Map(app);
        LicenceApi.Map(app);
        return app;
    }

    /// <summary>The address a started server listens on, e.g. http://127.0.0.1:5000/.</summary>
    public static Uri BaseAddress(WebApplication app) => new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>The environment variables that point the OneDrive and Google Drive code here.</summary>
    public static IReadOnlyDictionary<string, string> Environment(Uri baseAddress) => new Dictionary<string, string>
    {
        ["BELVIFEN_ONEDRIVE_LOGIN_URL"] = baseAddress + "microsoft/",
        ["BELVIFEN_ONEDRIVE_GRAPH_URL"] = baseAddress + "graph/v1.0/",
        ["BELVIFEN_GOOGLE_DRIVE_AUTH_URL"] = baseAddress + "google/auth",
        ["BELVIFEN_GOOGLE_DRIVE_TOKEN_URL"] = baseAddress + "google/token",
        ["BELVIFEN_GOOGLE_DRIVE_API_URL"] = baseAddress + "drive/v3/",
        ["BELVIFEN_GOOGLE_DRIVE_UPLOAD_URL"] = baseAddress + "upload/drive/v3/"
    };
}
