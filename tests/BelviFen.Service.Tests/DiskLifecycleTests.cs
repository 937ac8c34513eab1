using System.Text.Json;
using BelviFen.CloudStandIn;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;

namespace BelviFen.Service.Tests;

public sealed class DiskLifecycleTests : IAsyncLifetime
{
    private const long DiskSize = 64L * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Theory]
    [InlineData(StorageProvider.Local)]
    [InlineData(StorageProvider.Dropbox)]
    public async Task MountedDiskServesIscsiAndBeginUnmountFlushesAndStopsIt(StorageProvider provider)
    {
        var disk = await NewDiskAsync(provider, pendingInitialization: true);
        var lifecycle = _host.Get<DiskLifecycleCoordinator>();
        var runtime = _host.Get<IDiskTargetRuntime>();
        var stages = new List<string>();
        lifecycle.AuthorizeNewDiskCreatedByCurrentWorkflow(disk.DiskId);

        await lifecycle.MountAsync(disk.DiskId, CancellationToken.None, stages.Add);

        Assert.Equal(DiskMountState.Mounted, runtime.GetStatus(disk.DiskId).MountState);
        Assert.Equal(IntegrityProtectionState.Active, runtime.GetStatus(disk.DiskId).IntegrityProtection);
        Assert.Equal("Dysk został podłączony", stages[^1]);
        Assert.False((await _host.Get<IDiskConfigurationStore>().LoadAsync()).Single().NewDiskPendingInitialization);
        var data = new byte[8192];
        Random.Shared.NextBytes(data);
        await using (var initiator = await IscsiTestInitiator.LoginAsync(disk.TargetPort, disk.TargetIqn))
        {
            await initiator.WriteAsync(2048, data);
            Assert.Equal(data, await initiator.ReadAsync(2048, data.Length));
        }

        var unmount = await WaitAsync((ManagementOperationProgress)(await DispatchAsync("BeginUnmount", new { disk.DiskId, DisconnectAnyway = false }))!);

        Assert.Equal(ManagementOperationState.Completed, unmount.State);
        Assert.Equal(DiskMountState.Unmounted, runtime.GetStatus(disk.DiskId).MountState);
        await using var storage = await ChunkBlockStorage.OpenAsync(await OpenStoreAsync(disk), DiskSize, disk.ChunkSize, 512, disk.DiskId);
        var stored = new byte[data.Length];
        await storage.ReadAsync(2048 * 512, stored);
        Assert.Equal(data, stored);
    }

    [Fact]
    public async Task CreateDiskAndBeginMountStopAtTheLicenceGateWithTheStandInsRefusal()
    {
        var folder = Path.Combine(_host.Root, "new-disk");
        var refused = await Assert.ThrowsAsync<LicenseApiException>(() => DispatchAsync("CreateDisk",
            new CreateDiskRequest("Nowy", StorageProvider.Local, folder, DiskSize, DiskSize, 'E', false, null!)));
        Assert.Equal(LicenceApi.Refusal, refused.Message);
        Assert.Empty(await _host.Get<IDiskConfigurationStore>().LoadAsync());
        Assert.False(Directory.Exists(folder));

        var disk = await NewDiskAsync(StorageProvider.Local, pendingInitialization: false);
        var mount = await WaitAsync((ManagementOperationProgress)(await DispatchAsync("BeginMount", new { disk.DiskId }))!);

        Assert.Equal(ManagementOperationState.Failed, mount.State);
        Assert.Equal(LicenceApi.Refusal, mount.Message);
        Assert.Equal(DiskMountState.Unmounted, _host.Get<IDiskTargetRuntime>().GetStatus(disk.DiskId).MountState);
    }

    /// <summary>A disk folder with its manifest and a saved configuration, as CreateDisk leaves them.</summary>
    private async Task<DiskConfiguration> NewDiskAsync(StorageProvider provider, bool pendingInitialization)
    {
        var diskId = Guid.NewGuid();
        string? credentialId = null;
        if (provider == StorageProvider.Dropbox)
        {
            credentialId = "dropbox-test";
            await _host.Get<ICredentialVault>().StoreAsync(credentialId, DropboxStoredCredential.Developer("developer-token").Serialize());
        }
        var disk = new DiskConfiguration
        {
            DiskId = diskId, DisplayName = "Test " + provider, Provider = provider, LogicalSize = DiskSize,
            RemotePath = provider == StorageProvider.Local ? Path.Combine(_host.Root, "disk") : "/BelviFen/disk",
            CachePath = Path.Combine(_host.Root, "Cache"), CacheLimitBytes = DiskSize, TargetIqn = $"iqn.2026-10.example.belvifen:{diskId:N}",
            TargetPort = ServiceTestHost.FreePort(), AutoMount = false, NewDiskPendingInitialization = pendingInitialization, CredentialId = credentialId
        };
        await using (var store = await OpenStoreAsync(disk))
            await ManifestInspector.CreateAsync(store, new BelviFenManifest(1, diskId, DiskSize, disk.ChunkSize, 512));
        await _host.Get<IDiskConfigurationStore>().SaveAsync([disk]);
        return disk;
    }

    private async Task<IChunkStore> OpenStoreAsync(DiskConfiguration disk) => disk.Provider == StorageProvider.Local
        ? new LocalChunkStore(disk.RemotePath)
        : new DropboxChunkStore(DropboxStoredCredential.Parse(await _host.Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath, null);

    private Task<object?> DispatchAsync(string operation, object payload)
        => _host.Get<ManagementDispatcher>().DispatchAsync(operation, JsonSerializer.SerializeToElement(payload, Json), CancellationToken.None);

    private async Task<ManagementOperationProgress> WaitAsync(ManagementOperationProgress operation)
    {
        var registry = _host.Get<OperationProgressRegistry>();
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (registry.Get(operation.OperationId) is { State: not ManagementOperationState.Running } done)
                return done;
        throw new TimeoutException($"Operation {operation.Kind} did not finish.");
    }
}
