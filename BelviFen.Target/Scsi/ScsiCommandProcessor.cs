using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using BelviFen.Core;

namespace BelviFen.Target.Scsi;

/// <summary>
/// Answers the SCSI commands of one connection against LUN 0, a direct-access disk of 512-byte
/// blocks over the shared storage. Errors, including storage failures, become CHECK CONDITION
/// with fixed-format sense data so the session stays up.
/// </summary>
public sealed class ScsiCommandProcessor(IBlockStorage storage, Action<string> log, string deviceSerial)
{
    private const int BlockSize = 512;
    /// <summary>The same 16 MiB limit the connection applies to writes, advertised in VPD 0xB0.</summary>
    private const int MaxTransferBytes = 16 * 1024 * 1024;

    private long BlockCount => storage.Length / BlockSize;

    public string GetCommandName(byte opcode) => opcode switch
    {
        0x00 => "TEST UNIT READY",
        0x08 => "READ(6)",
        0x0A => "WRITE(6)",
        0x12 => "INQUIRY",
        0x1A => "MODE SENSE(6)",
        0x25 => "READ CAPACITY(10)",
        0x28 => "READ(10)",
        0x2A => "WRITE(10)",
        0x35 => "SYNCHRONIZE CACHE(10)",
        0x5A => "MODE SENSE(10)",
        0x88 => "READ(16)",
        0x8A => "WRITE(16)",
        0x91 => "SYNCHRONIZE CACHE(16)",
        0x9E => "SERVICE ACTION IN(16)",
        0xA0 => "REPORT LUNS",
        0xA8 => "READ(12)",
        0xAA => "WRITE(12)",
        _ => $"OPCODE 0x{opcode:x2}",
    };

    /// <summary>
    /// Returns null when the CDB is not a WRITE; throws ArgumentOutOfRangeException when the block
    /// range runs past the end of the disk.
    /// </summary>
    public WriteRequest? TryParseWrite(ReadOnlySpan<byte> cdb)
    {
        if (cdb[0] is not (0x0A or 0x2A or 0xAA or 0x8A) || !TryParseTransfer(cdb, out var lba, out var blocks, out var fua))
            return null;
        if (!InRange(lba, blocks))
            throw new ArgumentOutOfRangeException(nameof(cdb), $"LBA {lba} + {blocks} bloków wykracza poza dysk.");
        // A length that does not fit an int is far above the connection's 16 MiB limit, which
        // refuses it; clamping only keeps the arithmetic safe.
        return new WriteRequest((long)lba * BlockSize, (int)Math.Min(blocks * BlockSize, int.MaxValue), fua);
    }

    public ValueTask<ScsiResult> ExecuteAsync(ReadOnlyMemory<byte> cdb, CancellationToken ct)
    {
        var c = cdb.Span;
        switch (c[0])
        {
            case 0x08 or 0x28 or 0xA8 or 0x88:
                TryParseTransfer(c, out var lba, out var blocks, out _);
                return ReadAsync(lba, blocks, ct);
            case 0x35 or 0x91:
                return SynchronizeCacheAsync(ct);
        }

        return ValueTask.FromResult(Execute(c));
    }

    public async ValueTask<ScsiResult> ExecuteWriteAsync(WriteRequest request, byte[] data, CancellationToken ct)
    {
        try
        {
            await storage.WriteAsync(request.Offset, data, ct).ConfigureAwait(false);
            if (request.Fua)
                await storage.FlushAsync(ct).ConfigureAwait(false);
            return new ScsiResult(ScsiResult.Good, [], null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log($"Błąd zapisu storage LBA={request.Offset / BlockSize}: {ex.Message}");
            return Check(0x03, 0x0C);
        }
    }

    private ScsiResult Execute(ReadOnlySpan<byte> cdb)
    {
        switch (cdb[0])
        {
            case 0x00:
                return new ScsiResult(ScsiResult.Good, [], null);
            case 0x12:
                return Inquiry(cdb);
            case 0xA0:
            {
                // One LUN, number 0: an 8-byte list length, 4 reserved bytes, then 8 zero bytes.
                var luns = new byte[16];
                luns[3] = 8;
                return Reply(luns, BinaryPrimitives.ReadUInt32BigEndian(cdb[6..]));
            }
            case 0x25:
            {
                var data = new byte[8];
                var lastLba = BlockCount - 1;
                // A disk too large for READ CAPACITY(10) reports 0xFFFFFFFF, which sends the
                // initiator to READ CAPACITY(16).
                BinaryPrimitives.WriteUInt32BigEndian(data, lastLba >= uint.MaxValue ? uint.MaxValue : (uint)lastLba);
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), BlockSize);
                return Reply(data, (uint)data.Length);
            }
            case 0x9E when (cdb[1] & 0x1f) == 0x10:
            {
                // READ CAPACITY(16); byte 14 stays zero, so LBPME=0 (no thin provisioning).
                var data = new byte[32];
                BinaryPrimitives.WriteUInt64BigEndian(data, (ulong)(BlockCount - 1));
                BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8), BlockSize);
                return Reply(data, BinaryPrimitives.ReadUInt32BigEndian(cdb[10..]));
            }
            case 0x1A or 0x5A:
                return ModeSense(cdb);
            default:
                return Check(0x05, 0x20);
        }
    }

    private async ValueTask<ScsiResult> ReadAsync(ulong lba, long blocks, CancellationToken ct)
    {
        if (!InRange(lba, blocks))
            return Check(0x05, 0x21);
        if (blocks * BlockSize > MaxTransferBytes)
            return Check(0x05, 0x24);
        var data = new byte[blocks * BlockSize];
        try
        {
            await storage.ReadAsync((long)lba * BlockSize, data, ct).ConfigureAwait(false);
            return new ScsiResult(ScsiResult.Good, data, null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log($"Błąd odczytu storage LBA={lba}: {ex.Message}");
            return Check(0x03, 0x11);
        }
    }

    private async ValueTask<ScsiResult> SynchronizeCacheAsync(CancellationToken ct)
    {
        try
        {
            await storage.FlushAsync(ct).ConfigureAwait(false);
            return new ScsiResult(ScsiResult.Good, [], null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log("Błąd SYNCHRONIZE CACHE: " + ex.Message);
            return Check(0x03, 0x0C);
        }
    }

    private ScsiResult Inquiry(ReadOnlySpan<byte> cdb)
    {
        var allocation = BinaryPrimitives.ReadUInt16BigEndian(cdb[3..]);
        if ((cdb[1] & 0x01) == 0)
        {
            // Standard data asks for page code 0.
            if (cdb[2] != 0)
                return Check(0x05, 0x24);
            var data = new byte[36];
            data[2] = 0x05; // SPC-3
            data[3] = 0x02; // response data format 2
            data[4] = 31;   // additional length
            data[7] = 0x02; // CmdQue
            Ascii("BelviFen", 8).CopyTo(data, 8);
            Ascii("Virtual Disk", 16).CopyTo(data, 16);
            Ascii("1.0", 4).CopyTo(data, 32);
            return Reply(data, allocation);
        }

        byte[]? body = cdb[2] switch
        {
            0x00 => [0x00, 0x80, 0x83, 0xB0],
            0x80 => Encoding.ASCII.GetBytes(deviceSerial),
            0x83 => DeviceIdentification(),
            0xB0 => BlockLimits(),
            _ => null,
        };
        if (body is null)
            return Check(0x05, 0x24);
        var page = new byte[4 + body.Length];
        page[1] = cdb[2];
        BinaryPrimitives.WriteUInt16BigEndian(page.AsSpan(2), (ushort)body.Length);
        body.CopyTo(page, 4);
        return Reply(page, allocation);
    }

    /// <summary>
    /// Two logical-unit designators, both derived from the serial so they stay the same across
    /// restarts: a locally assigned NAA (type 3) and a T10 vendor id (type 1).
    /// </summary>
    private byte[] DeviceIdentification()
    {
        var naa = SHA256.HashData(Encoding.ASCII.GetBytes(deviceSerial)).AsSpan(0, 8).ToArray();
        naa[0] = (byte)(0x30 | (naa[0] & 0x0f));
        var t10 = Encoding.ASCII.GetBytes("BelviFen" + deviceSerial);
        return [0x01, 0x03, 0x00, 0x08, .. naa, 0x02, 0x01, 0x00, (byte)t10.Length, .. t10];
    }

    private static byte[] BlockLimits()
    {
        var body = new byte[0x3C];
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), MaxTransferBytes / BlockSize);
        return body;
    }

    /// <summary>
    /// Caching (0x08, write cache enabled, so initiators send SYNCHRONIZE CACHE), control (0x0A)
    /// or both (0x3F), without block descriptors. The header's device-specific byte has WP=0 and
    /// DPOFUA=1. Page control 1 (changeable values) reports nothing changeable.
    /// </summary>
    private static ScsiResult ModeSense(ReadOnlySpan<byte> cdb)
    {
        var changeable = cdb[2] >> 6 == 1;
        byte[] caching = [0x08, 0x12, (byte)(changeable ? 0 : 0x04), .. new byte[17]];
        byte[] control = [0x0A, 0x0A, .. new byte[10]];
        byte[]? pages = (cdb[2] & 0x3f) switch
        {
            0x08 => caching,
            0x0A => control,
            0x3F => [.. caching, .. control],
            _ => null,
        };
        if (pages is null)
            return Check(0x05, 0x24);
        if (cdb[0] == 0x1A)
            return Reply([(byte)(pages.Length + 3), 0, 0x10, 0, .. pages], cdb[4]);
        var length = (ushort)(pages.Length + 6);
        return Reply([(byte)(length >> 8), (byte)length, 0, 0x10, 0, 0, 0, 0, .. pages], BinaryPrimitives.ReadUInt16BigEndian(cdb[7..]));
    }

    /// <summary>
    /// LBA and block count of READ/WRITE 6, 10, 12 and 16, plus the FUA bit. A 6-byte CDB carries a
    /// 21-bit LBA, and a count of 0 there means 256 blocks.
    /// </summary>
    private static bool TryParseTransfer(ReadOnlySpan<byte> cdb, out ulong lba, out long blocks, out bool fua)
    {
        fua = cdb[0] is not (0x08 or 0x0A) && (cdb[1] & 0x08) != 0;
        switch (cdb[0])
        {
            case 0x08 or 0x0A:
                lba = (ulong)(((cdb[1] & 0x1f) << 16) | (cdb[2] << 8) | cdb[3]);
                blocks = cdb[4] == 0 ? 256 : cdb[4];
                return true;
            case 0x28 or 0x2A:
                lba = BinaryPrimitives.ReadUInt32BigEndian(cdb[2..]);
                blocks = BinaryPrimitives.ReadUInt16BigEndian(cdb[7..]);
                return true;
            case 0xA8 or 0xAA:
                lba = BinaryPrimitives.ReadUInt32BigEndian(cdb[2..]);
                blocks = BinaryPrimitives.ReadUInt32BigEndian(cdb[6..]);
                return true;
            case 0x88 or 0x8A:
                lba = BinaryPrimitives.ReadUInt64BigEndian(cdb[2..]);
                blocks = BinaryPrimitives.ReadUInt32BigEndian(cdb[10..]);
                return true;
            default:
                lba = 0;
                blocks = 0;
                return false;
        }
    }

    private bool InRange(ulong lba, long blocks) => lba <= (ulong)BlockCount && (ulong)blocks <= (ulong)BlockCount - lba;

    /// <summary>Data cut to the allocation length; a length of 0 gives empty data.</summary>
    private static ScsiResult Reply(byte[] data, uint allocation)
        => new(ScsiResult.Good, data.Length > allocation ? data[..(int)allocation] : data, null);

    private static byte[] Ascii(string text, int width) => Encoding.ASCII.GetBytes(text.PadRight(width)[..width]);

    /// <summary>Fixed-format sense, built as the connection builds its own.</summary>
    private static ScsiResult Check(byte key, byte asc) => Protocol.IscsiConnection.Check(key, asc);
}
