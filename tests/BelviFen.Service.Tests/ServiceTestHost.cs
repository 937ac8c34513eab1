using System.Text.Json;
using BelviFen.CloudStandIn;
using BelviFen.Leasing;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using BelviFen.Target.Tests;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BelviFen.Service.Tests;

/// <summary>
/// The service's objects wired as Program.cs wires them off Windows, over a temp folder, with the
/// licence settings of the service's appsettings.json pointed at a cloud stand-in on a free port,
/// which also serves the OneDrive and Google Drive calls.
/// </summary>
internal sealed class ServiceTestHost : IAsyncDisposable
{
    private readonly WebApplication _standIn;
    private readonly ServiceProvider _services;

    private ServiceTestHost(string root, WebApplication standIn, bool googleDriveDisksEnabled)
    {
        Root = root;
        _standIn = standIn;
        // Set before any service is built, so services that read these variables see this host's
        // key file and Dropbox root.
        Environment.SetEnvironmentVariable("BELVIFEN_DPAPI_KEY_FILE", Path.Combine(root, "machine.key"));
        Environment.SetEnvironmentVariable("BELVIFEN_DROPBOX_ROOT", Path.Combine(root, "dropbox"));
        foreach (var (name, value) in CloudStandInServer.Environment(CloudStandInServer.BaseAddress(standIn))) Environment.SetEnvironmentVariable(name, value);
        // A fresh random machine id for StandInDeviceFingerprintProvider, so each host looks like
        // a new device.
        System.IO.File.WriteAllText(Path.Combine(root, "machine-id"), Guid.NewGuid().ToString("N"));
        var licensing = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build()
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
        services.AddSingleton(new ProviderAvailabilityOptions { GoogleDriveDisksEnabled = googleDriveDisksEnabled });
        services.AddSingleton(new DropboxOAuthOptions());
        services.AddSingleton<DropboxOAuthCoordinator>();
        services.AddSingleton(new OneDriveOAuthOptions());
        services.AddSingleton<OneDriveOAuthCoordinator>();
        services.AddSingleton(new GoogleDriveOAuthOptions { ClientSecret = "test-secret" });
        services.AddSingleton<GoogleDriveOAuthCoordinator>();
        // The coordinator is registered through a factory, so the credential vault and the
        // installation identity store are taken from the container when it is first resolved. Its
        // HttpClient uses the licence URL set above.
        services.AddSingleton(provider => new LicenseCoordinator(licensing,
            new LicenseStateStore(Path.Combine(root, "license-state.json")),
            new CredentialLicenseDeviceSecretStore(provider.GetRequiredService<ICredentialVault>()),
            new StandInDeviceFingerprintProvider(Path.Combine(root, "machine-id")),
            new LicenseApiClient(new HttpClient { BaseAddress = new Uri(licensing.ApiBaseUrl!) }),
            new LicenseCertificateVerifier(licensing),
            ct => provider.GetRequiredService<InstallationIdentityStore>().GetOrCreateAsync(ct), log.Write));
        services.AddSingleton<TargetRuntime>();
        // The interface resolves to the same TargetRuntime singleton, so asking for either type
        // gives the same runtime.
        services.AddSingleton<IDiskTargetRuntime>(provider => provider.GetRequiredService<TargetRuntime>());
        services.AddSingleton<IWindowsDiskManager>(new SafeWindowsDiskManager(new StandInWindowsDiskManager(log.Write)));
        services.AddSingleton(new DiskLifecycleOptions());
        services.AddSingleton<DiskLifecycleCoordinator>();
        services.AddSingleton<OperationProgressRegistry>();
        services.AddSingleton<RecoveryCacheArchiver>();
        services.AddSingleton<RecoveryService>();
        services.AddSingleton<ManagementDispatcher>();
        // Building the provider creates nothing yet: each singleton is made on first resolution,
        // except the instances passed in directly above.
        _services = services.BuildServiceProvider();
    }

    public string Root { get; }

    /// <summary>
    /// GetRequiredService throws when T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>While set, stand-in requests whose path it matches hang until their caller gives up.</summary>
    public Func<PathString, bool>? Stall { get; set; }

    /// <summary>Completes when the first request has been stalled.</summary>
    public TaskCompletionSource Stalled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static async Task<ServiceTestHost> StartAsync(bool googleDriveDisksEnabled = true)
    {
        // Each host gets a new GUID-named folder under the temp path, which DisposeAsync deletes
        // again.
        var root = Path.Combine(Path.GetTempPath(), "belvifen-service-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var standIn = CloudStandInServer.Create(0, Path.Combine(root, "cloud"));
        ServiceTestHost? host = null;
        standIn.Use(async (context, next) =>
        {
            // A request passes on unless Stall is set and returns true for its path. A null host
            // or a null Stall gives null, which is not true.
            if (host?.Stall?.Invoke(context.Request.Path) != true) { await next(context); return; }
            host.Stalled.TrySetResult();
            // Waits until the caller aborts. ContinueWith swallows the resulting cancellation, so
            // the middleware ends without an exception.
            await Task.Delay(Timeout.Infinite, context.RequestAborted).ContinueWith(_ => { });
        });
        await standIn.StartAsync();
        return host = new ServiceTestHost(root, standIn, googleDriveDisksEnabled);
    }

    /// <summary>
    /// 64 MiB, used both as the logical size and as the cache limit of test disks.
    /// </summary>
    public const long DiskSize = 64L * 1024 * 1024;

    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively, which matches reads
    /// such as authorizationUri and sessionId below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Any payload, including an anonymous object, is serialized to a JsonElement first, the form
    /// the dispatcher takes.
    /// </summary>
    public Task<object?> DispatchAsync(string operation, object payload)
        => Get<ManagementDispatcher>().DispatchAsync(operation, JsonSerializer.SerializeToElement(payload, Json), CancellationToken.None);

    public async Task<ManagementOperationProgress> WaitAsync(ManagementOperationProgress operation)
    {
        var registry = Get<OperationProgressRegistry>();
        // Polls the registry every 50 ms for up to 60 seconds. A missing entry, or one still
        // Running, keeps the loop going.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(50))
            if (registry.Get(operation.OperationId) is { State: not ManagementOperationState.Running } done)
                return done;
        throw new TimeoutException($"Operation {operation.Kind} did not finish.");
    }

    /// <summary>Begins the operation and waits for it to finish.</summary>
    public async Task<ManagementOperationProgress> RunAsync(string operation, object payload)
        => await WaitAsync((ManagementOperationProgress)(await DispatchAsync(operation, payload))!);

    /// <summary>
    /// A disk folder with its manifest (and, on OneDrive and Google Drive, the owner's marker) and a
    /// saved configuration, as CreateDisk leaves them.
    /// </summary>
    public async Task<DiskConfiguration> NewDiskAsync(StorageProvider provider, bool pendingInitialization, Guid? owner = null)
    {
        var diskId = Guid.NewGuid();
        string? credentialId = null;
        // Local disks use a folder under Root. For OneDrive and Google Drive the path is replaced
        // below by a newly created folder.
        var remotePath = provider == StorageProvider.Local ? Path.Combine(Root, "disk") : "/BelviFen/disk";
        if (provider == StorageProvider.Dropbox)
        {
            credentialId = "dropbox-test";
            // Dropbox needs only a stored developer-token credential, with no sign-in.
            await Get<ICredentialVault>().StoreAsync(credentialId, DropboxStoredCredential.Developer("developer-token").Serialize());
        }
        else if (provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive)
        {
            credentialId = (await Get<IProviderConfigurationStore>().LoadAsync()).SingleOrDefault(item => item.Provider == provider)?.CredentialId
                ?? (await SignInAsync(provider)).CredentialId;
            // The folder name carries the disk id, so each disk in one host gets its own folder.
            remotePath = (await CreateFolderAsync(provider, null, "disk-" + diskId.ToString("N"))).Path;
        }
        var disk = new DiskConfiguration
        {
            DiskId = diskId, DisplayName = "Test " + provider, Provider = provider, LogicalSize = DiskSize,
            RemotePath = remotePath,
            CachePath = Path.Combine(Root, "Cache"), CacheLimitBytes = DiskSize, TargetIqn = $"iqn.2026-10.example.belvifen:{diskId:N}",
            TargetPort = TestTools.FreePort(), AutoMount = false, NewDiskPendingInitialization = pendingInitialization, CredentialId = credentialId
        };
        await using (var store = await OpenStoreAsync(disk))
        {
            // Manifest version 1 with the disk's id, logical size, chunk size and 512-byte
            // sectors.
            await ManifestInspector.CreateAsync(store, new BelviFenManifest(1, diskId, DiskSize, disk.ChunkSize, 512));
            // Ownership is bound to the given owner or, by default, to this installation's
            // identity.
            if (provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive)
                await InstallationBoundOwnership.CreateAsync(store, diskId, owner ?? await Get<InstallationIdentityStore>().GetOrCreateAsync());
        }
        // The configuration store is saved with a list holding only this disk.
        await Get<IDiskConfigurationStore>().SaveAsync([disk]);
        return disk;
    }

    /// <summary>
    /// Every provider other than Local, Dropbox and OneDrive is opened as Google Drive.
    /// </summary>
    public async Task<IChunkStore> OpenStoreAsync(DiskConfiguration disk) => disk.Provider switch
    {
        StorageProvider.Local => new LocalChunkStore(disk.RemotePath),
        StorageProvider.Dropbox => new DropboxChunkStore(DropboxStoredCredential.Parse(await Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath, null),
        StorageProvider.OneDrive => new OneDriveVersionedObjectStore(OneDriveStoredCredential.Parse(await Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath),
        _ => new GoogleDriveObjectStore(GoogleDriveStoredCredential.Parse(await Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath)
    };

    /// <summary>
    /// Builds operation names such as BeginOneDriveOAuth. Every provider other than OneDrive maps
    /// to GoogleDrive.
    /// </summary>
    public static string Name(StorageProvider provider) => provider == StorageProvider.OneDrive ? "OneDrive" : "GoogleDrive";

    /// <summary>Begin, the authorize URI followed to the stand-in's redirect, and the callback sent back.</summary>
    public async Task<CloudProviderView> SignInAsync(StorageProvider provider, string? state = null)
    {
        var begin = JsonSerializer.SerializeToElement(await DispatchAsync("Begin" + Name(provider) + "OAuth", new { }), Json);
        // Redirects are not followed, so the redirect's Location header is read as the callback.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(begin.GetProperty("authorizationUri").GetString());
        var callback = response.Headers.Location!.AbsoluteUri;
        // A given state replaces everything after state=, including any later parameters. For
        // example, x?code=1&state=abc&y=2 with state z becomes x?code=1&state=z.
        if (state is not null) callback = callback[..(callback.IndexOf("state=", StringComparison.Ordinal) + 6)] + state;
        return (CloudProviderView)(await DispatchAsync("Complete" + Name(provider) + "OAuth", new { SessionId = begin.GetProperty("sessionId").GetString(), CallbackUri = callback }))!;
    }

    /// <summary>
    /// The folder result is cast to DropboxFolderView for OneDrive and Google Drive as well.
    /// </summary>
    public async Task<DropboxFolderView> CreateFolderAsync(StorageProvider provider, string? parentPath, string name)
        => (DropboxFolderView)(await DispatchAsync("Create" + Name(provider) + "Folder", new { ParentPath = parentPath, Name = name }))!;

    /// <summary>The provider's entry in ListProviders.</summary>
    public async Task<CloudProviderView> ListedAsync(StorageProvider provider)
        => ((IReadOnlyList<CloudProviderView>)(await DispatchAsync("ListProviders", new { }))!).Single(item => item.Provider == provider);

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        await _standIn.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }
}
