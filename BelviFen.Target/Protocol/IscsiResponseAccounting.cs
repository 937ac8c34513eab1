/*
 * Marks a response header with the underflow or overflow of a transfer and stores the residual
 * byte count.
 */
using System;
using System.Buffers.Binary;

namespace BelviFen.Target.Protocol;

internal static class IscsiResponseAccounting
{
    public static uint ApplyTransferResidual(byte[] header, uint expected, uint processed)
    {
        header[1] &= 0xF9;
        uint residual;
        if (processed < expected)
        {
            header[1] |= 0x02; // U
            residual = expected - processed;
        }
        else if (processed > expected)
        {
            header[1] |= 0x04; // O
            residual = processed - expected;
        }
        else
        {
            residual = 0;
        }

        // Stored big-endian in bytes 44 to 47, so expected 4096 and processed 1024 set U and write
        // 3072.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(44, 4), residual);
        return residual;
    }
}
