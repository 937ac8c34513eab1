/*
 * Tests how ManifestInspector classifies a LocalChunkStore folder. A folder with nothing in it is
 * Empty; one holding a manifest written by CreateAsync is ExistingDisk and returns that manifest.
 * Any other content counts as InvalidNonEmpty with no manifest: a stray file, a manifest of format
 * version 2, or unparsable JSON. CreateAsync refuses a folder that already holds a disk, and it
 * refuses a manifest with the geometry given in the second test.
 */
using BelviFen.Management;
using BelviFen.Storage.Chunk;

namespace BelviFen.Management.Tests;

public sealed class ManifestInspectorTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task TellsAnEmptyFolderADiskAndOtherDataApart()
    {
        await using var empty = new LocalChunkStore(Path.Combine(_root, "empty"));
        Assert.Equal(FolderInspectionKind.Empty, (await ManifestInspector.InspectAsync(empty)).Kind);

        await using var disk = new LocalChunkStore(Path.Combine(_root, "disk"));
        // Format 1, logical size 64 MiB (67,108,864 bytes), 4 MiB chunks and 512-byte sectors.
        var manifest = new BelviFenManifest(1, Guid.NewGuid(), 64L * 1024 * 1024, 4 * 1024 * 1024, 512);
        await ManifestInspector.CreateAsync(disk, manifest);
        var found = await ManifestInspector.InspectAsync(disk);
        Assert.Equal(FolderInspectionKind.ExistingDisk, found.Kind);
        Assert.Equal(manifest, found.Manifest);
        // A second CreateAsync on a folder that already holds a disk throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ManifestInspector.CreateAsync(disk, manifest));

        await using var other = new LocalChunkStore(Path.Combine(_root, "other"));
        // A single unrelated file is enough to make the folder InvalidNonEmpty rather than Empty.
        await other.WriteAsync("photo.jpg", new byte[] { 1, 2, 3 });
        var foreign = await ManifestInspector.InspectAsync(other);
        Assert.Equal(FolderInspectionKind.InvalidNonEmpty, foreign.Kind);
        Assert.Null(foreign.Manifest);
    }

    [Fact]
    public async Task AManifestOfAnotherVersionOrGeometryIsNotADisk()
    {
        await using var store = new LocalChunkStore(_root);
        // The manifest has the right shape but format version 2, and it is still not taken as a
        // disk.
        await store.WriteAsync("manifest.json", """{"formatVersion":2,"diskId":"8d4f3b2a-0000-4000-8000-000000000001","logicalSize":1048576,"chunkSize":4096,"sectorSize":512}"""u8.ToArray());
        Assert.Equal(FolderInspectionKind.InvalidNonEmpty, (await ManifestInspector.InspectAsync(store)).Kind);

        // Unparsable manifest text is classified as InvalidNonEmpty rather than thrown out of
        // InspectAsync.
        await store.WriteAsync("manifest.json", "{ not json"u8.ToArray());
        Assert.Equal(FolderInspectionKind.InvalidNonEmpty, (await ManifestInspector.InspectAsync(store)).Kind);

        // A 1024-byte logical size with 4096-byte chunks and sectors is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            ManifestInspector.CreateAsync(store, new BelviFenManifest(1, Guid.NewGuid(), 1024, 4096, 4096)));
    }
}
