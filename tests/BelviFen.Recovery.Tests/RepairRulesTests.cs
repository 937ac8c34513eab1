/*
 * Tests RecoveryPlanner and RepairExecutor on a single chunk. In the first test, a clean copy is
 * flushed through the cache, then the remote object is overwritten behind the integrity layer; the
 * plan must pick the verified local copy, and the executor must restore the remote so a full scan
 * passes. In the second test, the chunk file is damaged with no cache present; the plan marks the
 * chunk unrecoverable, and the executor must refuse it, leaving the file and the Recovery folder
 * as they were.
 */
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery.Tests;

/// <summary>
/// The planner and executor over the integrity layer and the cache, as RecoveryService joins them.
/// </summary>
public sealed class RepairRulesTests : IDisposable
{
    /// <summary>
    /// The one chunk every test writes, damages and repairs.
    /// </summary>
    private const string Key = "blocks/0000000000000001.blk";
    private static readonly Guid DiskId = Guid.NewGuid();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));
    private string CachePath => Path.Combine(_root, "cache");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// 64 bytes of one value: Data(1) is the clean content, Data(9) the damage.
    /// </summary>
    private static byte[] Data(byte value) => Enumerable.Repeat(value, 64).ToArray();

    private static async Task<IntegrityChunkStore> OpenIntegrityAsync(IChunkStore remote)
    {
        var integrity = await IntegrityChunkStore.OpenAsync(remote, DiskId);
        // The Initialize scan must succeed before the store is used, so integrity records exist
        // for later checks.
        Assert.True((await integrity.ScanAsync(IntegrityScanMode.Initialize)).Success);
        return integrity;
    }

    private async Task<CachedChunkStore> OpenCacheWithCleanChunkAsync(IntegrityChunkStore integrity)
    {
        // With the background uploader off, only FlushRemoteAsync pushes data to the remote, which
        // fixes the order of events. The cache is capped at 1 MiB (1 << 20).
        var cache = await CachedChunkStore.OpenAsync(integrity, new CachedChunkStoreOptions { Path = CachePath, MaxSizeBytes = 1 << 20, StartBackgroundUploader = false });
        await cache.WriteAsync(Key, Data(1));
        // The flush makes the remote hold Data(1) and its integrity record, so the cache copy is
        // verified-clean before any damage.
        await cache.FlushRemoteAsync();
        return cache;
    }

    /// <summary>
    /// Uses OwnedGate with fencing token 0 and a Recovery folder under _root, which the refusal
    /// test checks is never created.
    /// </summary>
    private RepairExecutor Executor(IIntegrityRecoveryStore integrity, IVerifiedCleanChunkSource? cache = null)
        => new(integrity, new OwnedGate(), Path.Combine(_root, "Recovery"), DiskId, cache);

    [Fact]
    public async Task DamagedRemoteChunkIsRebuiltFromTheVerifiedCleanCacheCopy()
    {
        var remote = new RevisionedMemoryStore();
        var integrity = await OpenIntegrityAsync(remote);
        await using var cache = await OpenCacheWithCleanChunkAsync(integrity);
        // This write goes straight to the remote, bypassing the integrity layer, so the recorded
        // state still describes Data(1).
        await remote.WriteAsync(Key, Data(9));

        var plan = await new RecoveryPlanner(integrity, cache).AnalyzeRepairAsync(DiskId);
        var item = Assert.Single(plan.Items);
        Assert.Equal((RecoveryProblemKind.RepairableCleanCache, RepairSourceKind.VerifiedLocalClean), (item.Problem, item.Source));

        // The cache is passed as the clean source; one chunk is repaired, and the remote again
        // holds Data(1).
        var report = await Executor(integrity, cache).ExecuteRepairAsync(plan);
        Assert.Equal(1, report.Repaired);
        Assert.Equal(Data(1), await remote.ReadAsync(Key));
        Assert.True((await integrity.ScanAsync(IntegrityScanMode.Full)).Success);
    }

    [Fact]
    public async Task PlanWithAnUnrecoverableChunkIsRefusedBeforeAnythingIsWritten()
    {
        var folder = Path.Combine(_root, "remote");
        // No cache exists here, so the planner has no clean source for the chunk.
        await using var integrity = await OpenIntegrityAsync(new LocalChunkStore(folder));
        await integrity.WriteAsync(Key, Data(1));
        var chunkFile = Path.Combine(folder, "blocks", "0000000000000001.blk");
        // The file is overwritten on disk directly, so the integrity records no longer match it.
        await System.IO.File.WriteAllBytesAsync(chunkFile, Data(9));

        var plan = await new RecoveryPlanner(integrity).AnalyzeRepairAsync(DiskId);
        var item = Assert.Single(plan.Items);
        Assert.Equal((RecoveryProblemKind.CorruptedUnrecoverable, false), (item.Problem, item.IsRepairable));

        // A plan with an unrepairable item is refused as a whole with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Executor(integrity).ExecuteRepairAsync(plan));
        // The damaged bytes stay as they were, and the Recovery folder never appears.
        Assert.Equal(Data(9), await System.IO.File.ReadAllBytesAsync(chunkFile));
        Assert.False(Directory.Exists(Path.Combine(_root, "Recovery")));
    }
}
