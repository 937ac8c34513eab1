using System.Diagnostics;
using BelviFen.CloudStandIn;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service.Tests;

public sealed partial class DiskLifecycleTests : IAsyncLifetime
{
    private const long DiskSize = 64L * 1024 * 1024;
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Theory]
    [InlineData(StorageProvider.Local)]
    [InlineData(StorageProvider.Dropbox)]
    [InlineData(StorageProvider.OneDrive)]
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
        await QemuIoAsync(disk, "write -P 0xab 1M 8k", "read -P 0xab 1M 8k");

        var unmount = await _host.WaitAsync((ManagementOperationProgress)(await _host.DispatchAsync("BeginUnmount", new { disk.DiskId, DisconnectAnyway = false }))!);

        Assert.Equal(ManagementOperationState.Completed, unmount.State);
        Assert.Equal(DiskMountState.Unmounted, runtime.GetStatus(disk.DiskId).MountState);
        await using var storage = await ChunkBlockStorage.OpenAsync(await OpenStoreAsync(disk), DiskSize, disk.ChunkSize, 512, disk.DiskId);
        var stored = new byte[8192];
        await storage.ReadAsync(1024 * 1024, stored);
        Assert.All(stored, b => Assert.Equal(0xab, b));
    }

    [Fact]
    public async Task CreateDiskAndBeginMountStopAtTheLicenceGateWithTheStandInsRefusal()
    {
        var folder = Path.Combine(_host.Root, "new-disk");
        var refused = await Assert.ThrowsAsync<LicenseApiException>(() => _host.DispatchAsync("CreateDisk",
            new CreateDiskRequest("Nowy", StorageProvider.Local, folder, DiskSize, DiskSize, 'E', false, null!)));
        Assert.Equal(LicenceApi.Refusal, refused.Message);
        Assert.Empty(await _host.Get<IDiskConfigurationStore>().LoadAsync());
        Assert.False(Directory.Exists(folder));

        var disk = await NewDiskAsync(StorageProvider.Local, pendingInitialization: false);
        var mount = await _host.WaitAsync((ManagementOperationProgress)(await _host.DispatchAsync("BeginMount", new { disk.DiskId }))!);

        Assert.Equal(ManagementOperationState.Failed, mount.State);
        Assert.Equal(LicenceApi.Refusal, mount.Message);
        Assert.Equal(DiskMountState.Unmounted, _host.Get<IDiskTargetRuntime>().GetStatus(disk.DiskId).MountState);
    }

    /// <summary>
    /// A disk folder with its manifest (and, on OneDrive and Google Drive, the owner's marker) and a
    /// saved configuration, as CreateDisk leaves them.
    /// </summary>
    private async Task<DiskConfiguration> NewDiskAsync(StorageProvider provider, bool pendingInitialization, Guid? owner = null)
    {
        var diskId = Guid.NewGuid();
        string? credentialId = null;
        var remotePath = provider == StorageProvider.Local ? Path.Combine(_host.Root, "disk") : "/BelviFen/disk";
        if (provider == StorageProvider.Dropbox)
        {
            credentialId = "dropbox-test";
            await _host.Get<ICredentialVault>().StoreAsync(credentialId, DropboxStoredCredential.Developer("developer-token").Serialize());
        }
        else if (provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive)
        {
            credentialId = (await _host.Get<IProviderConfigurationStore>().LoadAsync()).SingleOrDefault(item => item.Provider == provider)?.CredentialId
                ?? (await SignInAsync(provider)).CredentialId;
            remotePath = (await CreateFolderAsync(provider, null, "disk-" + diskId.ToString("N"))).Path;
        }
        var disk = new DiskConfiguration
        {
            DiskId = diskId, DisplayName = "Test " + provider, Provider = provider, LogicalSize = DiskSize,
            RemotePath = remotePath,
            CachePath = Path.Combine(_host.Root, "Cache"), CacheLimitBytes = DiskSize, TargetIqn = $"iqn.2026-10.example.belvifen:{diskId:N}",
            TargetPort = ServiceTestHost.FreePort(), AutoMount = false, NewDiskPendingInitialization = pendingInitialization, CredentialId = credentialId
        };
        await using (var store = await OpenStoreAsync(disk))
        {
            await ManifestInspector.CreateAsync(store, new BelviFenManifest(1, diskId, DiskSize, disk.ChunkSize, 512));
            if (provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive)
                await InstallationBoundOwnership.CreateAsync(store, diskId, owner ?? await _host.Get<BelviFen.Leasing.InstallationIdentityStore>().GetOrCreateAsync());
        }
        await _host.Get<IDiskConfigurationStore>().SaveAsync([disk]);
        return disk;
    }

    private async Task<IChunkStore> OpenStoreAsync(DiskConfiguration disk) => disk.Provider switch
    {
        StorageProvider.Local => new LocalChunkStore(disk.RemotePath),
        StorageProvider.Dropbox => new DropboxChunkStore(DropboxStoredCredential.Parse(await _host.Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath, null),
        StorageProvider.OneDrive => new OneDriveVersionedObjectStore(OneDriveStoredCredential.Parse(await _host.Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath),
        _ => new GoogleDriveObjectStore(GoogleDriveStoredCredential.Parse(await _host.Get<ICredentialVault>().RetrieveAsync(disk.CredentialId!)), disk.RemotePath)
    };

    /// <summary>qemu-io (Debian's qemu-utils and qemu-block-extra) runs the commands on the disk's LUN over iSCSI.</summary>
    private static async Task QemuIoAsync(DiskConfiguration disk, params string[] commands)
    {
        var start = new ProcessStartInfo("qemu-io") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-f");
        start.ArgumentList.Add("raw");
        foreach (var command in commands) { start.ArgumentList.Add("-c"); start.ArgumentList.Add(command); }
        start.ArgumentList.Add($"iscsi://127.0.0.1:{disk.TargetPort}/{disk.TargetIqn}/0");
        using var process = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var kill = timeout.Token.Register(() => process.Kill());
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        var text = await output + await error;
        Assert.True(process.ExitCode == 0, $"qemu-io exited with {process.ExitCode}: {text}");
    }
}
