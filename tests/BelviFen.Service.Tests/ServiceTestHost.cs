using BelviFen.CloudStandIn;
using BelviFen.Leasing;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelviFen.Service.Tests;

/// <summary>
/// The service's objects wired as Program.cs wires them off Windows, over a temp folder, with the
/// licence settings of the service's appsettings.json pointed at a cloud stand-in on a free port.
/// </summary>
internal sealed class ServiceTestHost : IAsyncDisposable
{
    private readonly WebApplication _standIn;
    private readonly ServiceProvider _services;

    private ServiceTestHost(string root, WebApplication standIn)
    {
        Root = root;
        _standIn = standIn;
        Environment.SetEnvironmentVariable("BELVIFEN_DPAPI_KEY_FILE", Path.Combine(root, "machine.key"));
        Environment.SetEnvironmentVariable("BELVIFEN_DROPBOX_ROOT", Path.Combine(root, "dropbox"));
        System.IO.File.WriteAllText(Path.Combine(root, "machine-id"), Guid.NewGuid().ToString("N"));
        var licensing = new ConfigurationBuilder().AddJsonFile(ServiceSettingsPath()).Build()
            .GetSection("Licensing").Get<LicensingClientOptions>()! with { ApiBaseUrl = CloudStandInServer.BaseAddress(standIn) + "licensing/" };
        licensing.Validate();
        var log = new RollingFileLog(Path.Combine(root, "Logs"));
        var services = new ServiceCollection();
        services.AddSingleton(log);
        services.AddSingleton(new InstallationIdentityStore(Path.Combine(root, "installation.json")));
        services.AddSingleton(new ServiceInstanceIdentity(Guid.NewGuid(), root));
        services.AddSingleton<IDiskConfigurationStore>(new JsonDiskConfigurationStore(Path.Combine(root, "disks.json")));
        services.AddSingleton<IProviderConfigurationStore>(new JsonProviderConfigurationStore(Path.Combine(root, "providers.json")));
        services.AddSingleton<ICredentialVault>(new EncryptedJsonCredentialVault(Path.Combine(root, "Credentials", "credentials.json")));
        services.AddSingleton(new ProviderAvailabilityOptions());
        services.AddSingleton(new DropboxOAuthOptions());
        services.AddSingleton<DropboxOAuthCoordinator>();
        services.AddSingleton(new OneDriveOAuthOptions());
        services.AddSingleton<OneDriveOAuthCoordinator>();
        services.AddSingleton(new GoogleDriveOAuthOptions());
        services.AddSingleton<GoogleDriveOAuthCoordinator>();
        services.AddSingleton(provider => new LicenseCoordinator(licensing,
            new LicenseStateStore(Path.Combine(root, "license-state.json")),
            new CredentialLicenseDeviceSecretStore(provider.GetRequiredService<ICredentialVault>()),
            new StandInDeviceFingerprintProvider(Path.Combine(root, "machine-id")),
            new LicenseApiClient(new HttpClient { BaseAddress = new Uri(licensing.ApiBaseUrl!) }),
            new LicenseCertificateVerifier(licensing),
            ct => provider.GetRequiredService<InstallationIdentityStore>().GetOrCreateAsync(ct), log.Write));
        services.AddSingleton<IDiskTargetRuntime, TargetRuntime>();
        services.AddSingleton<IWindowsDiskManager>(new SafeWindowsDiskManager(new StandInWindowsDiskManager(log.Write)));
        services.AddSingleton(new DiskLifecycleOptions());
        services.AddSingleton<DiskLifecycleCoordinator>();
        services.AddSingleton<OperationProgressRegistry>();
        services.AddSingleton<RecoveryCacheArchiver>();
        services.AddSingleton<RecoveryService>();
        services.AddSingleton<ManagementDispatcher>();
        _services = services.BuildServiceProvider();
    }

    public string Root { get; }

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<ServiceTestHost> StartAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "belvifen-service-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var standIn = CloudStandInServer.Create(0, Path.Combine(root, "cloud"));
        await standIn.StartAsync();
        return new ServiceTestHost(root, standIn);
    }

    /// <summary>
    /// The service's own appsettings.json in the source tree: in the test output it is overwritten
    /// by the Target program's file of the same name.
    /// </summary>
    private static string ServiceSettingsPath([System.Runtime.CompilerServices.CallerFilePath] string source = "")
        => Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "014_BelviFenService", "appsettings.json");

    /// <summary>A loopback port free at the time of the call.</summary>
    public static int FreePort()
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        await _standIn.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }
}
