/*
 * Serves an 8 MiB disk over iSCSI on a free loopback port, once file-backed and once chunk-backed,
 * and drives it with external initiator tools. The tools check the serial number in an inquiry,
 * the reported capacity and read residuals, and then qemu-io writes and reads back a pattern.
 * After the server stops, the test reads the storage directly to confirm the writes reached it.
 */
using BelviFen.Core;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.File;
using BelviFen.Target;

namespace BelviFen.Target.Tests;

/// <summary>
/// The target serves a disk to a real initiator: libiscsi-bin's tools and qemu-io (Debian's
/// qemu-utils and qemu-block-extra) on a loopback port.
/// </summary>
public sealed class IscsiTargetEndToEndTests : IDisposable
{
    private const long Size = 8 * 1024 * 1024;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "belvifen-tests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData("File")]
    [InlineData("Chunk")]
    public async Task ServesTheDiskToARealInitiator(string type)
    {
        await using IBlockStorage storage = type == "File"
            ? new FileBlockStorage(Path.Combine(_root, "disk.img"), Size)
            : await ChunkBlockStorage.OpenAsync(new LocalChunkStore(Path.Combine(_root, "chunks")), Size, 1024 * 1024);
        // The random serial means the inquiry check below matches only this run's target.
        var options = new TargetOptions { Port = TestTools.FreePort(), DeviceSerial = "DR" + Guid.NewGuid().ToString("N") };
        var lun = $"iscsi://127.0.0.1:{options.Port}/{options.TargetName}/0";
        using var cts = new CancellationTokenSource();
        var server = new IscsiTargetServer(options, storage, _ => { }).RunAsync(cts.Token);
        try
        {
            // EVPD page 128 (0x80) is the unit serial number page, and its output must show the
            // serial in brackets.
            Assert.Contains($"[{options.DeviceSerial}]", await TestTools.RunAsync("iscsi-inq", "-e", "1", "-c", "128", lun));
            Assert.Equal(Size.ToString(), (await TestTools.RunAsync("iscsi-readcapacity16", "-s", lun)).Trim());
            await TestTools.RunAsync("iscsi-test-cu", "-t", "iSCSI.iSCSIResiduals.Read10Residuals", lun);
            // Writes 64 KiB of byte 0xab at offset 4096, then reads the range back and checks it
            // against the same pattern.
            var io = await TestTools.RunAsync("qemu-io", "-f", "raw", "-c", "write -P 0xab 4096 64k", "-c", "read -P 0xab 4096 64k", lun);
            Assert.DoesNotContain("fail", io, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            // Cancelling and awaiting the server in finally stops it even when a tool fails,
            // before the storage is disposed at the end of the test.
            cts.Cancel();
            await server;
        }

        var written = new byte[64 * 1024];
        // Reading at byte 4096 goes around the target and checks what qemu-io wrote.
        await storage.ReadAsync(4096, written);
        Assert.All(written, b => Assert.Equal(0xab, b));
    }
}
