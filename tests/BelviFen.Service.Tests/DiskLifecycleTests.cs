using System.IO.Pipes;
using BelviFen.CloudStandIn;
using BelviFen.Licensing.Client;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Target.Tests;

namespace BelviFen.Service.Tests;

public sealed partial class DiskLifecycleTests : IAsyncLifetime
{
    private const long DiskSize = ServiceTestHost.DiskSize;
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Theory]
    [InlineData(StorageProvider.Local)]
    [InlineData(StorageProvider.Dropbox)]
    [InlineData(StorageProvider.OneDrive)]
    public async Task MountedDiskServesIscsiAndBeginUnmountFlushesAndStopsIt(StorageProvider provider)
    {
        // pendingInitialization: true saves the disk marked as new, so the test can check
        // afterwards that the mount clears that flag.
        var disk = await _host.NewDiskAsync(provider, pendingInitialization: true);
        var lifecycle = _host.Get<DiskLifecycleCoordinator>();
        var runtime = _host.Get<IDiskTargetRuntime>();
        var stages = new List<string>();
        lifecycle.AuthorizeNewDiskCreatedByCurrentWorkflow(disk.DiskId);

        // stages.Add collects each stage message the mount reports, in order, so stages[^1] is the
        // last one reported.
        await lifecycle.MountAsync(disk.DiskId, CancellationToken.None, stages.Add);

        Assert.Equal(DiskMountState.Mounted, runtime.GetStatus(disk.DiskId).MountState);
        Assert.Equal(IntegrityProtectionState.Active, runtime.GetStatus(disk.DiskId).IntegrityProtection);
        Assert.Equal("Dysk został podłączony", stages[^1]);
        Assert.False((await _host.Get<IDiskConfigurationStore>().LoadAsync()).Single().NewDiskPendingInitialization);
        // Writes 8 KiB of 0xab at offset 1 MiB, then reads the same range back with -P, which
        // checks every byte against the pattern.
        await QemuIoAsync(disk, "write -P 0xab 1M 8k", "read -P 0xab 1M 8k");

        // DisconnectAnyway = false asks for a normal unmount, which must complete and leave the
        // disk Unmounted.
        var unmount = await _host.RunAsync("BeginUnmount", new { disk.DiskId, DisconnectAnyway = false });

        Assert.Equal(ManagementOperationState.Completed, unmount.State);
        Assert.Equal(DiskMountState.Unmounted, runtime.GetStatus(disk.DiskId).MountState);
        // Opens the disk's store directly, without the target, with the same logical size, chunk
        // size and 512-byte sectors, so the read sees only what reached the store.
        await using var storage = await ChunkBlockStorage.OpenAsync(await _host.OpenStoreAsync(disk), DiskSize, disk.ChunkSize, 512, disk.DiskId);
        var stored = new byte[8192];
        // 1024 * 1024 is the 1M offset qemu-io wrote to, and all 8192 bytes must still be 0xab.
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

        // An existing disk, which is not pending initialization. BeginMount on it must end Failed
        // with the same refusal and leave the disk unmounted.
        var disk = await _host.NewDiskAsync(StorageProvider.Local, pendingInitialization: false);
        var mount = await _host.RunAsync("BeginMount", new { disk.DiskId });

        Assert.Equal(ManagementOperationState.Failed, mount.State);
        Assert.Equal(LicenceApi.Refusal, mount.Message);
        Assert.Equal(DiskMountState.Unmounted, _host.Get<IDiskTargetRuntime>().GetStatus(disk.DiskId).MountState);
    }

    [Fact]
    public async Task PipeAnswersAgainAfterEveryInstanceWasTakenByAnIdleClient()
    {
        var worker = new ManagementWorker(_host.Get<ManagementDispatcher>(), _host.Get<IDiskConfigurationStore>(),
            _host.Get<DiskLifecycleCoordinator>(), _host.Get<LicenseCoordinator>(), _host.Get<RollingFileLog>());
        await worker.StartAsync(CancellationToken.None);
        var idle = new List<NamedPipeClientStream>();
        // Eight clients connect and send nothing, so they occupy server instances of the pipe.
        // After a second they are all closed.
        for (var index = 0; index < 8; index++)
        {
            idle.Add(new NamedPipeClientStream(".", "BelviFen.Management"));
            await idle[^1].ConnectAsync(5000);
        }
        await Task.Delay(TimeSpan.FromSeconds(1));
        idle.ForEach(client => client.Dispose());

        // A new client must then get an answer within 15 seconds: one JSON request line in, and a
        // reply line starting with success true out.
        await using var pipe = new NamedPipeClientStream(".", "BelviFen.Management");
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync("""{"operation":"ListDisks","payload":{}}""");
        Assert.StartsWith("""{"success":true""", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)));
        // The test created this worker itself, so it stops the worker here.
        await worker.StopAsync(CancellationToken.None);
    }

    /// <summary>qemu-io (Debian's qemu-utils and qemu-block-extra) runs the commands on the disk's LUN over iSCSI.</summary>
    private static Task QemuIoAsync(DiskConfiguration disk, params string[] commands)
        => TestTools.RunAsync("qemu-io", ["-f", "raw", .. commands.SelectMany(command => new[] { "-c", command }), $"iscsi://127.0.0.1:{disk.TargetPort}/{disk.TargetIqn}/0"]);
}
