/*
 * Feeds raw SCSI command blocks to ScsiCommandProcessor over a 1 MiB file disk and checks the
 * status and fixed-format sense data. InitializeAsync builds the storage and processor before each
 * test, and DisposeAsync closes the storage before it deletes the temp root. One test builds its
 * own chunk-backed processor so that it can damage a chunk on disk.
 */
using BelviFen.Storage.Chunk;
using BelviFen.Storage.File;
using BelviFen.Target.Scsi;

namespace BelviFen.Target.Tests;

public sealed class ScsiCommandProcessorTests : IAsyncLifetime
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));
    private FileBlockStorage _storage = null!;
    private ScsiCommandProcessor _scsi = null!;

    public Task InitializeAsync()
    {
        // 1 MiB = 2048 blocks of 512 bytes.
        _storage = new FileBlockStorage(Path.Combine(_root, "disk.img"), 1024 * 1024);
        _scsi = new ScsiCommandProcessor(_storage, _ => { }, "DRTEST");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _storage.DisposeAsync();
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task BlocksPastTheEndAreLbaOutOfRange()
    {
        // READ(10) of 2 blocks at LBA 2047 (0x7FF) would need block 2048, one past the last; sense
        // key 0x05 with ASC 0x21 means illegal request, LBA out of range.
        AssertSense(await _scsi.ExecuteAsync(new byte[] { 0x28, 0, 0, 0, 0x07, 0xFF, 0, 0, 2, 0 }, default), 0x05, 0x21);
        // READ(16) of 1 block at the largest 64-bit LBA, where LBA plus length overflows.
        AssertSense(await _scsi.ExecuteAsync(new byte[] { 0x88, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 1, 0, 0 }, default), 0x05, 0x21);
        // WRITE(10) at LBA 2048 is refused while parsing, with an exception rather than sense
        // data.
        Assert.Throws<ArgumentOutOfRangeException>(() => _scsi.TryParseWrite(new byte[] { 0x2A, 0, 0, 0, 0x08, 0x00, 0, 0, 1, 0 }));
    }

    [Fact]
    public async Task UnknownOpcodeIsInvalidCommand()
    {
        // ASC 0x20 means invalid command operation code.
        AssertSense(await _scsi.ExecuteAsync(new byte[] { 0x42, 0, 0, 0, 0, 0, 0, 0, 24, 0 }, default), 0x05, 0x20);
    }

    [Fact]
    public async Task EmptyAllocationLengthGivesEmptyData()
    {
        // INQUIRY with EVPD set for page 0x80 and an allocation length of 0 must still report
        // Good.
        var result = await _scsi.ExecuteAsync(new byte[] { 0x12, 1, 0x80, 0, 0, 0 }, default);
        Assert.Equal(ScsiResult.Good, result.Status);
        Assert.Empty(result.Data);
    }

    [Fact]
    public async Task StorageFailureBecomesMediumError()
    {
        var chunks = Path.Combine(_root, "chunks");
        await using var storage = await ChunkBlockStorage.OpenAsync(new LocalChunkStore(chunks), 1024 * 1024, 64 * 1024);
        var scsi = new ScsiCommandProcessor(storage, _ => { }, "DRTEST");
        // Writing block 0 first makes chunk 0 exist on disk.
        Assert.Equal(ScsiResult.Good, (await scsi.ExecuteWriteAsync(new WriteRequest(0, 512), new byte[512], default)).Status);
        // A chunk of the wrong length is damage that ChunkBlockStorage refuses to read.
        System.IO.File.WriteAllBytes(Path.Combine(chunks, "blocks", "0000000000000000.blk"), new byte[100]);

        // Reading block 0 now hits the short chunk; sense key 0x03 with ASC 0x11 means medium
        // error, unrecovered read error.
        AssertSense(await scsi.ExecuteAsync(new byte[] { 0x28, 0, 0, 0, 0, 0, 0, 0, 1, 0 }, default), 0x03, 0x11);
    }

    private static void AssertSense(ScsiResult result, byte key, byte asc)
    {
        Assert.Equal(ScsiResult.CheckCondition, result.Status);
        // 0x70 marks current fixed-format sense, in which byte 2 holds the sense key and byte 12
        // the ASC.
        Assert.Equal(0x70, result.Sense![0]);
        Assert.Equal(key, result.Sense[2]);
        Assert.Equal(asc, result.Sense[12]);
    }
}
