/*
 * Runs the recovery jobs through ManagementDispatcher on a fresh ServiceTestHost. A Dropbox chunk
 * overwritten remotely is reported by a full recovery scan, AnalyzeRepair plans its restore from
 * the provider revision, and the plan can be executed only once. On Local disks, export and
 * integrity-scan operations end Failed with their messages. A mounted disk is refused by recovery
 * but accepted by the integrity scan. Each disk comes from the private NewDiskAsync, which turns
 * on integrity protection and writes one chunk.
 */
using System.Security.Cryptography;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;

// Each ServiceTestHost points process-wide environment variables (DPAPI key, Dropbox root) at its
// own folder, so two hosts must not run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviFen.Service.Tests;

/// <summary>The recovery jobs as the command line and the desktop run them: through the dispatcher.</summary>
public sealed class RecoveryOperationsTests : IAsyncLifetime
{
    private const long DiskSize = ServiceTestHost.DiskSize;
    /// <summary>
    /// The key the scans are expected to report. NewDiskAsync writes its data at offset
    /// disk.ChunkSize, which is the start of chunk 1.
    /// </summary>
    private const string Key = "blocks/0000000000000001.blk";
    private ServiceTestHost _host = null!;

    public async Task InitializeAsync() => _host = await ServiceTestHost.StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    [Fact]
    public async Task OverwrittenDropboxChunkIsReportedAndTheAnalyzedPlanRestoresItsRevisionOnce()
    {
        var disk = await NewDiskAsync(StorageProvider.Dropbox);
        string good;
        // The chunk's current revision is kept as the good one. The chunk is then overwritten with
        // zeros, which gives it a revision the integrity layer did not write.
        await using (var remote = (IRevisionedChunkStore)await _host.OpenStoreAsync(disk))
        {
            good = (await remote.ReadRevisionedAsync(Key)).Metadata.Revision;
            await remote.WriteAsync(Key, new byte[disk.ChunkSize]);
        }
        // Without the cache's clean copy the provider's revisions are the only source left.
        await _host.DispatchAsync("ArchiveRecoveryCache", new ArchiveRecoveryCacheRequest(disk.DiskId, true));

        var scan = await _host.RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full));
        Assert.Equal(ManagementOperationState.Completed, scan.State);
        // A full scan must report exactly one issue, and it must be on the overwritten key.
        Assert.Equal(Key, Assert.Single(scan.IntegrityReport!.Issues).Key);

        var plan = (RepairPlan)(await _host.DispatchAsync("AnalyzeRepair", new AnalyzeRepairRequest(disk.DiskId)))!;
        var item = Assert.Single(plan.Items);
        // The plan's only item must restore the revision read before the overwrite.
        Assert.Equal((RepairSourceKind.ProviderRevision, good), (item.Source, item.SourceRevision));
        var repair = await _host.RunAsync("BeginRepair", new ExecuteRepairRequest(disk.DiskId, plan.PlanId));
        Assert.Equal((ManagementOperationState.Completed, "Naprawiono i zweryfikowano 1 chunków."), (repair.State, repair.Message));
        // A second full scan after the repair must succeed.
        Assert.True((await _host.RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full))).IntegrityReport!.Success);

        // The plan was dropped after its clean rescan, so its id is stale now.
        var stale = await _host.RunAsync("BeginRepair", new ExecuteRepairRequest(disk.DiskId, plan.PlanId));
        Assert.Equal((ManagementOperationState.Failed, "Plan naprawy wygasł lub dotyczy innego dysku. Wykonaj analizę ponownie."), (stale.State, stale.Message));
    }

    [Fact]
    public async Task LocalDiskOperationsEndFailedWithTheirMessage()
    {
        // Cancelling ends an operation Canceled: the recovery fork test stalls one to check it.
        var disk = await NewDiskAsync(StorageProvider.Local);
        // Off Windows the export ends Failed with its message, and no disk*.vhdx file may appear
        // under Root.
        var export = await _host.RunAsync("BeginExportVhdx", new ExportVhdxRequest(disk.DiskId, Path.Combine(_host.Root, "disk.vhdx"), true));
        Assert.Equal((ManagementOperationState.Failed, "Eksport VHDX wymaga Windows."), (export.State, export.Message));
        Assert.Empty(Directory.EnumerateFiles(_host.Root, "disk*.vhdx"));

        // The disk was never mounted, so the integrity scan ends Failed with a message naming the
        // disk id.
        var notMounted = await _host.RunAsync("BeginIntegrityScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Quick));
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
            // Recovery refuses the mounted disk through the dispatcher. Calling
            // RecoveryService.ScanAsync directly fails with LeaseConflictException instead.
            var refused = await _host.RunAsync("BeginRecoveryScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Quick));
            Assert.Equal((ManagementOperationState.Failed, "Recovery i eksport VHDX wymagają odłączonego dysku BelviFen."), (refused.State, refused.Message));
            await Assert.ThrowsAsync<LeaseConflictException>(() => _host.Get<RecoveryService>().ScanAsync(disk, IntegrityScanMode.Quick, null, CancellationToken.None));

            // The integrity scan does run on the mounted disk, and a full scan must succeed.
            var scan = await _host.RunAsync("BeginIntegrityScan", new IntegrityScanRequest(disk.DiskId, IntegrityScanMode.Full));
            Assert.Equal(ManagementOperationState.Completed, scan.State);
            Assert.True(scan.IntegrityReport!.Success);
        }
        finally
        {
            // Unmounting in finally leaves the disk unmounted before the host is disposed, even
            // when an assertion failed.
            await lifecycle.UnmountAsync(disk.DiskId, false, CancellationToken.None, null);
        }
    }

    /// <summary>
    /// A disk as a licensed mount leaves it: the new disk with integrity protection on and one
    /// chunk written (for Dropbox through the write-back cache, flushed).
    /// </summary>
    private async Task<DiskConfiguration> NewDiskAsync(StorageProvider provider)
    {
        var disk = await _host.NewDiskAsync(provider, pendingInitialization: false);
        // Integrity protection is initialized on the new store before any data passes through it.
        var integrity = await IntegrityChunkStore.OpenAsync(await _host.OpenStoreAsync(disk), disk.DiskId);
        await integrity.ScanAsync(IntegrityScanMode.Initialize);
        // Dropbox writes go through a cache folder named after the disk id. Its background
        // uploader is off, so FlushRemoteAsync is what sends the chunk.
        IChunkStore top = provider == StorageProvider.Dropbox
            ? await CachedChunkStore.OpenAsync(integrity, new CachedChunkStoreOptions { Path = Path.Combine(disk.CachePath, disk.DiskId.ToString("D")), MaxSizeBytes = DiskSize, StartBackgroundUploader = false })
            : integrity;
        await using (var storage = await ChunkBlockStorage.OpenAsync(top, DiskSize, disk.ChunkSize, 512, disk.DiskId))
        {
            // 8192 random bytes at offset ChunkSize. FlushAsync and then FlushRemoteAsync push
            // them through the cache, when there is one, to the remote.
            await storage.WriteAsync(disk.ChunkSize, RandomNumberGenerator.GetBytes(8192));
            await storage.FlushAsync();
            await storage.FlushRemoteAsync();
        }
        return disk;
    }
}
