/*
 * Starts the host with Google Drive disks switched off. A Google Drive disk saved in the
 * configuration must then be refused by InspectFolder and by MountAsync, and ListProviders must
 * report the provider as not configurable.
 */
using BelviFen.Management;

namespace BelviFen.Service.Tests;

/// <summary>The service with Google Drive disks switched off.</summary>
public sealed class GoogleDriveDisabledTests : IAsyncLifetime
{
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync(googleDriveDisksEnabled: false);

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task GoogleDriveDisksAreRefusedWhileTheyAreNotEnabled()
    {
        // NewDiskAsync signs in and creates the folder through the dispatcher, so those calls must
        // still work while the flag is off.
        var disk = await _host.NewDiskAsync(StorageProvider.GoogleDrive, pendingInitialization: false);

        await Assert.ThrowsAsync<NotSupportedException>(() => _host.DispatchAsync("InspectFolder", new { Provider = StorageProvider.GoogleDrive, Path = disk.RemotePath }));
        await Assert.ThrowsAsync<NotSupportedException>(() => _host.Get<DiskLifecycleCoordinator>().MountAsync(disk.DiskId, CancellationToken.None));
        Assert.False((await _host.ListedAsync(StorageProvider.GoogleDrive)).CanConfigure);
    }
}
