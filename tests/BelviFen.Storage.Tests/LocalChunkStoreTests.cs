/*
 * Tests the local chunk store, the chunk-size check of ChunkBlockStorage, and cancellation of an
 * integrity scan, each over a unique temp root that Dispose deletes if present. The store is used
 * before its root exists, with keys nested in folders, and with a stray temporary file in its
 * blocks folder.
 */
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.Tests;

public sealed class LocalChunkStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task MissingKeyIsChunkNotFoundEvenBeforeTheRootExists()
    {
        await using var store = new LocalChunkStore(_root);
        // The root folder has not been created yet, and a missing key still reads as
        // ChunkNotFoundException.
        await Assert.ThrowsAsync<ChunkNotFoundException>(async () => await store.ReadAsync("blocks/0000000000000000.blk"));
        Assert.False(await store.ExistsAsync("manifest.json"));
        Assert.Empty(await store.ListAsync().ToListAsync());
    }

    [Fact]
    public async Task ListingFiltersByPrefixAndNeverShowsTempFiles()
    {
        await using var store = new LocalChunkStore(_root);
        await store.WriteAsync("manifest.json", new byte[] { 1 });
        await store.WriteAsync("blocks/0000000000000001.blk", new byte[] { 2, 3 });
        await store.WriteAsync("integrity/blocks/0000000000000001.blk.json", new byte[] { 4 });
        // The .tmp file is written straight into the blocks folder, without going through the
        // store.
        System.IO.File.WriteAllBytes(Path.Combine(_root, "blocks", "0000000000000002.blk.abc.tmp"), new byte[] { 5 });

        // The temp file is left out, so only the one real block matches the "blocks/" prefix.
        Assert.Equal(new[] { "blocks/0000000000000001.blk" }, await store.ListAsync("blocks/").ToListAsync());
        // An empty prefix lists the three stored keys across nested folders and still leaves out
        // the temp file.
        Assert.Equal(3, (await store.ListAsync("").ToListAsync()).Count);
        Assert.Equal(new byte[] { 2, 3 }, await store.ReadAsync("blocks/0000000000000001.blk"));

        await store.DeleteAsync("manifest.json");
        Assert.False(await store.ExistsAsync("manifest.json"));
    }

    [Theory]
    [InlineData(1000)]
    [InlineData(0)]
    public void ThePathConstructorRefusesABadChunkSizeBeforeWritingAManifest(int chunkSize)
    {
        // Both 1000 and 0 are refused for a 1 MiB disk, and the refusal must come before any
        // manifest is written.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ChunkBlockStorage(_root, 1024 * 1024, chunkSize));
        Assert.False(System.IO.File.Exists(Path.Combine(_root, "manifest.json")));
    }

    [Fact]
    public async Task ACancelledScanLeavesHealthAsItWas()
    {
        await using var integrity = await IntegrityChunkStore.OpenAsync(new LocalChunkStore(_root), Guid.NewGuid());
        await integrity.WriteAsync("blocks/0000000000000000.blk", new byte[] { 1 });
        // The token is already cancelled, so the scan stops before it changes anything.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await integrity.ScanAsync(IntegrityScanMode.Initialize, cancellationToken: new CancellationToken(true)));
        // Health stays at Unknown because no scan completed.
        Assert.Equal(DiskHealthState.Unknown, integrity.GetIntegrityStatus().Health);
    }
}
