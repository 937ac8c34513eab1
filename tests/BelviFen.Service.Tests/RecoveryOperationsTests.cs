using System.Security.Cryptography;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;

// Each ServiceTestHost points process-wide environment variables (DPAPI key, Dropbox root) at its
// own folder, so two hosts must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviFen.Service.Tests;

/// <summary>The recovery jobs as the command line and the desktop run them: through the dispatcher.</summary>
public sealed class RecoveryOperationsTests : IAsyncLifetime
{
    private const long DiskSize = 64L * 1024 * 1024;
    private const string Key = "blocks/0000000000000001.blk";
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task OverwrittenDropboxChunkIsReportedAndTheAnalyzedPlanRestoresItsRevisionOnce()
    {
        var disk = await NewDiskAsync(StorageProvider.Dropbox);
        await using (var remote = OpenDropbox(disk))
            await remote.WriteAsync(Key, new byte[disk.ChunkSize]);
        // Without the cache's clean copy the provider's revisions are the only source left.
        await _host.DispatchAsync("ArchiveRecoveryCache", new ArchiveRecoveryCacheRequest(disk.DiskId, true));

        var scan = await RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full));
        Assert.Equal(ManagementOperationState.Completed, scan.State);
        Assert.Equal(Key, Assert.Single(scan.IntegrityReport!.Issues).Key);

        var plan = (RepairPlan)(await _host.DispatchAsync("AnalyzeRepair", new AnalyzeRepairRequest(disk.DiskId)))!;
        Assert.Equal(RepairSourceKind.ProviderRevision, Assert.Single(plan.Items).Source);
        var repair = await RunAsync("BeginRepair", new ExecuteRepairRequest(disk.DiskId, plan.PlanId));
        Assert.Equal((ManagementOperationState.Completed, "Naprawiono i zweryfikowano 1 chunków."), (repair.State, repair.Message));
        Assert.True((await RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full))).IntegrityReport!.Success);

        // The plan was dropped after its clean rescan, so its id is stale now.
        var stale = await RunAsync("BeginRepair", new ExecuteRepairRequest(disk.DiskId, plan.PlanId));
        Assert.Equal((ManagementOperationState.Failed, "Plan naprawy wygasł lub dotyczy innego dysku. Wykonaj analizę ponownie."), (stale.State, stale.Message));
    }

    [Fact]
    public async Task LocalDiskOperationsEndFailedWithTheirMessage()
    {
        // Cancelling ends an operation Canceled: the recovery fork test stalls one to check it.
        var disk = await NewDiskAsync(StorageProvider.Local);
        var export = await RunAsync("BeginExportVhdx", new ExportVhdxRequest(disk.DiskId, Path.Combine(_host.Root, "disk.vhdx"), true));
        Assert.Equal((ManagementOperationState.Failed, "Eksport VHDX wymaga Windows."), (export.State, export.Message));
        Assert.Empty(Directory.EnumerateFiles(_host.Root, "disk*.vhdx"));

        var notMounted = await RunAsync("BeginIntegrityScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Quick));
        Assert.Equal((ManagementOperationState.Failed, $"Dysk {disk.DiskId} nie jest uruchomiony."), (notMounted.State, notMounted.Message));
    }

    [Fact]
    public async Task MountedDiskIsRefusedByRecoveryAndScannedByTheIntegrityScan()
    {
        var disk = await NewDiskAsync(StorageProvider.Local);
        var lifecycle = _host.Get<DiskLifecycleCoordinator>();
        await lifecycle.MountAsync(disk.DiskId, CancellationToken.None);
        try
        {
            var refused = await RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Quick));
            Assert.Equal((ManagementOperationState.Failed, "Recovery i eksport VHDX wymagają odłączonego dysku BelviFen."), (refused.State, refused.Message));
            await Assert.ThrowsAsync<LeaseConflictException>(() => _host.Get<RecoveryService>().ScanAsync(disk, IntegrityScanMode.Quick, null, CancellationToken.None));

            var scan = await RunAsync("BeginIntegrityScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full));
            Assert.Equal(ManagementOperationState.Completed, scan.State);
            Assert.True(scan.IntegrityReport!.Success);
        }
        finally
        {
            await lifecycle.UnmountAsync(disk.DiskId, false, CancellationToken.None, null);
        }
    }

    /// <summary>
    /// A disk as a licensed mount leaves it: manifest, integrity protection on, one chunk written
    /// (for Dropbox through the write-back cache, flushed), and its configuration saved.
    /// </summary>
    private async Task<DiskConfiguration> NewDiskAsync(StorageProvider provider)
    {
        var diskId = Guid.NewGuid();
        var dropbox = provider == StorageProvider.Dropbox;
        if (dropbox)
            await _host.Get<ICredentialVault>().StoreAsync("dropbox-test", DropboxStoredCredential.Developer("developer-token").Serialize());
        var disk = new DiskConfiguration
        {
            DiskId = diskId, DisplayName = "Test " + provider, Provider = provider, LogicalSize = DiskSize,
            RemotePath = dropbox ? "/BelviFen/disk" : Path.Combine(_host.Root, "disk"),
            CachePath = Path.Combine(_host.Root, "Cache"), CacheLimitBytes = DiskSize, TargetIqn = $"iqn.2026-10.example.belvifen:{diskId:N}",
            TargetPort = ServiceTestHost.FreePort(), AutoMount = false, CredentialId = dropbox ? "dropbox-test" : null
        };
        IChunkStore remote = dropbox ? OpenDropbox(disk) : new LocalChunkStore(disk.RemotePath);
        await ManifestInspector.CreateAsync(remote, new BelviFenManifest(1, diskId, DiskSize, disk.ChunkSize, 512));
        var integrity = await IntegrityChunkStore.OpenAsync(remote, diskId);
        await integrity.ScanAsync(IntegrityScanMode.Initialize);
        IChunkStore top = dropbox
            ? await CachedChunkStore.OpenAsync(integrity, new CachedChunkStoreOptions { Path = Path.Combine(disk.CachePath, diskId.ToString("D")), MaxSizeBytes = DiskSize, StartBackgroundUploader = false })
            : integrity;
        await using (var storage = await ChunkBlockStorage.OpenAsync(top, DiskSize, disk.ChunkSize, 512, diskId))
        {
            await storage.WriteAsync(disk.ChunkSize, RandomNumberGenerator.GetBytes(8192));
            await storage.FlushAsync();
            await storage.FlushRemoteAsync();
        }
        await top.DisposeAsync();
        var configurations = _host.Get<IDiskConfigurationStore>();
        await configurations.SaveAsync([.. await configurations.LoadAsync(), disk]);
        return disk;
    }

    private static DropboxChunkStore OpenDropbox(DiskConfiguration disk) => new(DropboxStoredCredential.Developer("developer-token"), disk.RemotePath, null);

    private async Task<ManagementOperationProgress> RunAsync(string operation, object payload)
        => await _host.WaitAsync((ManagementOperationProgress)(await _host.DispatchAsync(operation, payload))!);
}
