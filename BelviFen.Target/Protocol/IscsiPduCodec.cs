/*
 * Frames iSCSI PDUs on a byte stream. Reading takes the 48-byte header, skips any additional
 * header segments, and takes the data segment, dropping its padding to a 4-byte boundary. Writing
 * stamps the data length into the header, then emits the header, the data and zero padding before
 * flushing. A clean end of stream before the header returns null; an end inside a PDU throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BelviFen.Target.Protocol;

internal static class IscsiPduCodec
{
    private const int MaximumAcceptedDataSegment = 16 * 1024 * 1024;

    public static async ValueTask<IscsiPdu?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[48];
        if (!await ReadExactlyOrEofAsync(stream, header, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // Byte 4 gives the AHS length in 4-byte words, so a value of 3 means 12 bytes to skip.
        var totalAhsLength = header[4] * 4;
        // Bytes 5 to 7 hold the data segment length as a 24-bit big-endian number.
        var dataLength = (header[5] << 16) | (header[6] << 8) | header[7];
        if (dataLength > MaximumAcceptedDataSegment)
        {
            throw new InvalidDataException($"DataSegmentLength {dataLength} przekracza limit PoC.");
        }

        if (totalAhsLength > 0)
        {
            // AHS contents are read only to keep the stream aligned and are not returned.
            var ahs = new byte[totalAhsLength];
            await stream.ReadExactlyAsync(ahs, cancellationToken).ConfigureAwait(false);
        }

        var data = new byte[dataLength];
        if (dataLength > 0)
        {
            await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
        }

        // Rounds up to a multiple of four: a length of 5 gives (4 - 1) & 3 = 3 pad bytes, while 8
        // gives 4 & 3 = 0.
        var padding = (4 - (dataLength & 3)) & 3;
        if (padding > 0)
        {
            var discardedPadding = new byte[padding];
            await stream.ReadExactlyAsync(discardedPadding, cancellationToken).ConfigureAwait(false);
        }

        return new IscsiPdu(header, data);
    }

    public static async ValueTask WriteAsync(Stream stream, byte[] header, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        if (header.Length != 48)
        {
            throw new ArgumentException("BHS iSCSI musi mieć 48 bajtów.", nameof(header));
        }

        if (data.Length > 0x00FF_FFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(data));
        }

        // The caller's header array is changed in place, so its length bytes match the data
        // written next.
        header[4] = 0; // AHS nie jest obecnie wysyłane.
        header[5] = (byte)(data.Length >> 16);
        header[6] = (byte)(data.Length >> 8);
        header[7] = (byte)data.Length;

        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        if (!data.IsEmpty)
        {
            await stream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        }

        var padding = (4 - (data.Length & 3)) & 3;
        if (padding > 0)
        {
            await stream.WriteAsync(new byte[padding], cancellationToken).ConfigureAwait(false);
        }

        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<bool> ReadExactlyOrEofAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer[totalRead..], cancellationToken).ConfigureAwait(false);
            // A zero-byte read means end of stream, and it counts as a normal close only before
            // the first byte.
            if (read == 0)
            {
                if (totalRead == 0)
                {
                    return false;
                }

                throw new EndOfStreamException("Połączenie zakończyło się w trakcie PDU iSCSI.");
            }

            totalRead += read;
        }

        return true;
    }
}
