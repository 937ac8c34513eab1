/*
 * Tests CachedChunkStore over one of two remotes: a local folder, or an integrity layer over a
 * RevisionedMemoryStore when a test creates one. The background uploader is off, so uploads happen
 * only when FlushRemoteAsync is called. Crashes are simulated by fault injectors that throw
 * CacheCrashSimulationException at a chosen fault point and key. The crashed instance is left
 * undisposed, and a new instance opened on the same cache folder shows what recovery keeps and
 * uploads. Other tests cover fencing tokens, offline inspection, the eviction limit and stale
 * listings. Each test instance uses its own random root, which Dispose deletes.
 */
using BelviFen.Leasing;
using BelviFen.Recovery.Tests;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.Cache.Tests;

public sealed class CachedChunkStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));
    private string CachePath => Path.Combine(_root, "cache");
    private string RemotePath => Path.Combine(_root, "remote");
    /// <summary>
    /// Null until a test assigns it. RemoteAsync then wraps it in an integrity store instead of
    /// using the local folder.
    /// </summary>
    private RevisionedMemoryStore? _revisionedRemote;

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// A BaseRetryDelay of 1 ms keeps retries fast, and maxSize defaults to 1 MiB. previousToken is
    /// the fencing token a recovery is allowed to take over.
    /// </summary>
    private async ValueTask<CachedChunkStore> OpenAsync(ICacheFaultInjector? faults = null, IRemoteWriteGate? gate = null, long? previousToken = null, long maxSize = 1 << 20)
        => await CachedChunkStore.OpenAsync(await RemoteAsync(), new CachedChunkStoreOptions
        {
            Path = CachePath,
            MaxSizeBytes = maxSize,
            StartBackgroundUploader = false,
            BaseRetryDelay = TimeSpan.FromMilliseconds(1),
            RemoteWriteGate = gate,
            RecoverablePreviousFencingToken = previousToken,
        }, null, faults);

    /// <summary>
    /// The local folder, or the integrity layer over the revisioned remote once a test made one.
    /// </summary>
    private async ValueTask<IChunkStore> RemoteAsync()
        => _revisionedRemote is null ? new LocalChunkStore(RemotePath) : await IntegrityChunkStore.OpenAsync(_revisionedRemote, Guid.Empty);

    /// <summary>
    /// Sixteen bytes, all equal to value, so every chunk in these tests is 16 bytes long.
    /// </summary>
    private static byte[] Data(byte value) => Enumerable.Repeat(value, 16).ToArray();

    [Fact]
    public async Task DiskWrittenThroughTheCacheReachesTheRemoteAfterFlushRemote()
    {
        // A 4096-byte disk with 512-byte chunks. Offset 1000 falls in chunk 1 (bytes 512 to 1023),
        // and the 16-byte write ends at 1016, so it stays inside that chunk.
        var storage = await ChunkBlockStorage.OpenAsync(await OpenAsync(), 4096, 512);
        await storage.WriteAsync(1000, Data(7));
        Assert.Equal(2, storage.DirtyChunkCount); // the manifest and chunk 1
        var read = new byte[16];
        await storage.ReadAsync(1000, read);
        Assert.Equal(Data(7), read);

        // Flushing to the remote clears both dirty entries. The reopen below reads the remote
        // folder directly, without the cache.
        await storage.FlushRemoteAsync();
        Assert.Equal(0, storage.DirtyChunkCount);
        await storage.DisposeAsync();
        await using var remote = await ChunkBlockStorage.OpenAsync(new LocalChunkStore(RemotePath), 4096, 512);
        Array.Clear(read);
        await remote.ReadAsync(1000, read);
        Assert.Equal(Data(7), read);
    }

    [Theory]
    [InlineData(CacheFaultPoint.AfterWalFlush, false)]
    [InlineData(CacheFaultPoint.AfterChunkWrite, false)]
    [InlineData(CacheFaultPoint.AfterChunkFlush, false)]
    [InlineData(CacheFaultPoint.AfterDirtyMetadata, false)]
    [InlineData(CacheFaultPoint.BeforeUpload, false)]
    [InlineData(CacheFaultPoint.AfterUploadBeforeMarkClean, false)]
    [InlineData(CacheFaultPoint.AfterUploadBeforeMarkClean, true)]
    public async Task CrashAtEachFaultPointLosesNoAcknowledgedWrite(CacheFaultPoint point, bool revisioned)
    {
        // a is written once and never crashes. b is the key the injector watches.
        const string a = "blocks/a.blk", b = "blocks/b.blk";
        if (revisioned)
        {
            _revisionedRemote = new RevisionedMemoryStore();
            Assert.True((await (await IntegrityChunkStore.OpenAsync(_revisionedRemote, Guid.Empty)).ScanAsync(IntegrityScanMode.Initialize)).Success);
        }
        // Disarmed while the setup writes go through, then armed just before the write or flush
        // that is meant to crash.
        var faults = new CrashAt(point, b) { Armed = false };
        var crashed = await OpenAsync(faults);
        await crashed.WriteAsync(a, Data(1));
        await crashed.WriteAsync(b, Data(2));
        if (revisioned)
        {
            // The upload that crashes is then a conditional write at the revision b has remotely.
            await crashed.FlushRemoteAsync();
            // Makes b dirty again with the same bytes, so the next flush uploads it against its
            // remote revision.
            await crashed.WriteAsync(b, Data(2));
        }
        faults.Armed = true;
        // This relies on the enum order: points before BeforeUpload are on the write path, so a
        // write crashes there, while later points crash FlushRemoteAsync.
        if (point < CacheFaultPoint.BeforeUpload)
            await Assert.ThrowsAsync<CacheCrashSimulationException>(async () => await crashed.WriteAsync(b, Data(3)));
        else
            await Assert.ThrowsAsync<CacheCrashSimulationException>(async () => await crashed.FlushRemoteAsync());

        // The crashed instance is abandoned, not disposed, as after a real crash.
        await using var reopened = await OpenAsync();
        Assert.Equal(Data(1), await reopened.ReadAsync(a));
        // For write-path points, the crashed write of Data(3) must survive the reopen. For upload
        // points, b must keep Data(2).
        Assert.Equal(point < CacheFaultPoint.BeforeUpload ? Data(3) : Data(2), await reopened.ReadAsync(b));
        // The reopen must leave no WAL files in the cache folder.
        Assert.Equal(0, (await CachedChunkStore.InspectOfflineAsync(CachePath, default)).WalFiles);
        await reopened.FlushRemoteAsync();
        Assert.Equal(0, reopened.DirtyCount);
        // After the flush, the remote copy of b must equal the cache's copy.
        Assert.Equal(await reopened.ReadAsync(b), await (await RemoteAsync()).ReadAsync(b));
        // Uploads go on afterwards: the retried upload did not leave the remote in an error state.
        await reopened.WriteAsync(a, Data(4));
        await reopened.FlushRemoteAsync();
        Assert.Equal(0, reopened.DirtyCount);
    }

    /// <summary>
    /// A chunk written again while its upload is landing, then a crash before the upload is marked:
    /// the new copy must not be sent against the revision the landed upload replaced.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WriteDuringAnUploadThatLandsBeforeACrashIsUploadedAfterRecovery(bool writeCutOff)
    {
        const string b = "blocks/b.blk";
        _revisionedRemote = new RevisionedMemoryStore();
        Assert.True((await (await IntegrityChunkStore.OpenAsync(_revisionedRemote, Guid.Empty)).ScanAsync(IntegrityScanMode.Initialize)).Success);
        // With WriteCutOff, the write made while the upload is held crashes after its chunk flush.
        var faults = new HoldUpload { WriteCutOff = writeCutOff };
        var crashed = await OpenAsync(faults);
        // b first gets a remote revision holding Data(1), and then Data(2) makes it dirty.
        await crashed.WriteAsync(b, Data(1));
        await crashed.FlushRemoteAsync();
        await crashed.WriteAsync(b, Data(2));
        faults.Armed = true;
        // Started but not awaited, because the injector holds the upload after it has landed until
        // Release is set.
        var flush = crashed.FlushRemoteAsync().AsTask();
        await faults.Landed.Task;
        if (writeCutOff)
            await Assert.ThrowsAsync<CacheCrashSimulationException>(async () => await crashed.WriteAsync(b, Data(3)));
        else
            await crashed.WriteAsync(b, Data(3));
        faults.Release.SetResult();
        // Releasing lets the held upload throw, so the flush ends in the simulated crash.
        await Assert.ThrowsAsync<CacheCrashSimulationException>(() => flush);

        await using var reopened = await OpenAsync();
        await reopened.FlushRemoteAsync();
        Assert.Equal(0, reopened.DirtyCount);
        // In both cases recovery must upload the last write, Data(3).
        Assert.Equal(Data(3), await (await RemoteAsync()).ReadAsync(b));
    }

    [Fact]
    public async Task ForeignFencingTokenEndsInRecoveryConflictAndChangesNothing()
    {
        // The first instance writes under fencing token 5 and crashes after the WAL flush of b.
        var crashed = await OpenAsync(new CrashAt(CacheFaultPoint.AfterWalFlush, "b"), new OwnedGate(5));
        await crashed.WriteAsync("a", Data(1));
        await Assert.ThrowsAsync<CacheCrashSimulationException>(async () => await crashed.WriteAsync("b", Data(2)));
        // Hex contents of every cache file, compared again after the refused open.
        var before = Snapshot();

        // Opening under token 7 with no previous token must throw, change no cache file and create
        // no remote folder.
        await Assert.ThrowsAsync<RecoveryConflictException>(async () => await OpenAsync(gate: new OwnedGate(7)));
        Assert.Equal(before, Snapshot());
        Assert.False(Directory.Exists(RemotePath));

        // The same installation's replaced lease may recover it under the new token.
        await using var recovered = await OpenAsync(gate: new OwnedGate(7), previousToken: 5);
        Assert.Equal(Data(2), await recovered.ReadAsync("b"));
        // Both a and b are still dirty after the takeover, so they are both waiting to be
        // uploaded.
        Assert.Equal(2, recovered.DirtyCount);
    }

    [Fact]
    public async Task InspectOfflineCountsDirtyChunksAndWalFiles()
    {
        // A missing or empty cache folder gives all zeros.
        Assert.Equal(new OfflineCacheState(0, 0, 0, 0), await CachedChunkStore.InspectOfflineAsync(CachePath, default));
        var crashed = await OpenAsync(new CrashAt(CacheFaultPoint.AfterWalFlush, "c"));
        await crashed.WriteAsync("a", Data(1));
        await crashed.WriteAsync("b", Data(2));
        await Assert.ThrowsAsync<CacheCrashSimulationException>(async () => await crashed.WriteAsync("c", Data(3)));

        // a and b are dirty at 16 bytes each, 32 bytes in total. The crashed write of c leaves one
        // WAL file.
        Assert.Equal(new OfflineCacheState(2, 0, 32, 1), await CachedChunkStore.InspectOfflineAsync(CachePath, default));
    }

    [Fact]
    public async Task EvictionDropsOnlyCleanCopiesAndDirtyDataThatCannotFitIsRefused()
    {
        // 48 bytes hold exactly three 16-byte chunks.
        await using var cache = await OpenAsync(maxSize: 48);
        await cache.WriteAsync("a", Data(1));
        await cache.WriteAsync("b", Data(2));
        // After the flush, a and b are clean copies that may be evicted.
        await cache.FlushRemoteAsync();
        await cache.ReadAsync("a");
        await cache.WriteAsync("c", Data(3));
        await cache.WriteAsync("d", Data(4));
        await cache.WriteAsync("e", Data(5));

        // The cache already holds three dirty chunks and has no clean copy left to drop, so a
        // fourth dirty chunk is refused.
        await Assert.ThrowsAsync<ChunkCacheFullException>(async () => await cache.WriteAsync("f", Data(6)));
        Assert.Equal(new[] { Data(3), Data(4), Data(5) }, new[] { await cache.ReadAsync("c"), await cache.ReadAsync("d"), await cache.ReadAsync("e") });
        Assert.Equal(3, cache.DirtyCount);
        Assert.Equal(48, cache.GetStatus().CacheSizeBytes);
        // a must still be readable, although its cached copy was evicted to make room.
        Assert.Equal(Data(1), await cache.ReadAsync("a"));
    }

    [Fact]
    public async Task ListingOfAnEarlierSessionDoesNotHideAChunkWrittenSince()
    {
        // The first session lists the remote while it is empty. A chunk is then written straight
        // into the remote folder.
        await using (var first = await OpenAsync())
            await foreach (var _ in first.ListAsync()) { }
        await new LocalChunkStore(RemotePath).WriteAsync("blocks/a.blk", Data(4));

        await using var reopened = await OpenAsync();
        // The reopened cache must find that chunk and not treat it as missing because of the
        // earlier listing.
        Assert.Equal(Data(4), await reopened.ReadAsync("blocks/a.blk"));
    }

    private Dictionary<string, string> Snapshot() => Directory.EnumerateFiles(CachePath, "*", SearchOption.AllDirectories)
        .ToDictionary(path => path, path => Convert.ToHexString(System.IO.File.ReadAllBytes(path)));

    private sealed class CrashAt(CacheFaultPoint point, string key) : ICacheFaultInjector
    {
        public bool Armed { get; set; } = true;

        /// <summary>
        /// Once armed, it throws only when both the fault point and the key match. Every other hit
        /// passes.
        /// </summary>
        public ValueTask HitAsync(CacheFaultPoint hit, string hitKey, CancellationToken cancellationToken)
            => Armed && hit == point && hitKey == key ? throw new CacheCrashSimulationException(hit, hitKey) : ValueTask.CompletedTask;
    }

    /// <summary>Holds the landed upload until released, then crashes it; cuts off writes after their chunk flush if asked.</summary>
    private sealed class HoldUpload : ICacheFaultInjector
    {
        public readonly TaskCompletionSource Landed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Armed { get; set; }
        public bool WriteCutOff { get; init; }

        /// <summary>
        /// While armed, an AfterUploadBeforeMarkClean hit sets Landed, waits for Release, and then
        /// crashes. With WriteCutOff set, an AfterChunkFlush hit crashes at once.
        /// </summary>
        public async ValueTask HitAsync(CacheFaultPoint hit, string key, CancellationToken cancellationToken)
        {
            if (Armed && hit == CacheFaultPoint.AfterUploadBeforeMarkClean)
            {
                Landed.SetResult();
                await Release.Task;
                throw new CacheCrashSimulationException(hit, key);
            }
            if (Armed && WriteCutOff && hit == CacheFaultPoint.AfterChunkFlush) throw new CacheCrashSimulationException(hit, key);
        }
    }
}
