using System.Buffers.Binary;

namespace BelviFen.Target.Protocol;

/// <summary>
/// One iSCSI PDU as read from the wire: the 48-byte basic header segment and the data segment
/// without its padding. Multi-byte header fields are big-endian.
/// </summary>
internal sealed class IscsiPdu(byte[] header, byte[] data)
{
    public byte[] Header { get; } = header;
    public byte[] Data { get; } = data;

    /// <summary>The low six bits of byte 0.</summary>
    public byte Opcode => (byte)(Header[0] & 0x3f);

    /// <summary>The I bit of byte 0.</summary>
    public bool Immediate => (Header[0] & 0x40) != 0;

    public uint InitiatorTaskTag => ReadUInt32(16);

    public uint ReadUInt32(int offset) => BinaryPrimitives.ReadUInt32BigEndian(Header.AsSpan(offset, 4));

    public static byte[] CreateHeader(byte opcode, byte flags)
    {
        var header = new byte[48];
        header[0] = opcode;
        header[1] = flags;
        return header;
    }

    public static void WriteUInt16(byte[] header, int offset, ushort value)
        => BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(offset, 2), value);

    public static void WriteUInt32(byte[] header, int offset, uint value)
        => BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(offset, 4), value);
}
