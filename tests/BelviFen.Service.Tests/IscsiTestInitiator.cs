using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace BelviFen.Service.Tests;

/// <summary>
/// Just enough of an iSCSI initiator for the tests: one login straight to full feature phase, then
/// WRITE(10) with immediate data and READ(10) on LUN 0.
/// </summary>
internal sealed class IscsiTestInitiator : IAsyncDisposable
{
    private readonly TcpClient _client = new();
    private NetworkStream _stream = null!;
    private uint _cmdSn = 1, _expStatSn, _tag;

    public static async Task<IscsiTestInitiator> LoginAsync(int port, string targetName)
    {
        var initiator = new IscsiTestInitiator();
        await initiator._client.ConnectAsync("127.0.0.1", port);
        initiator._stream = initiator._client.GetStream();
        var header = new byte[48];
        header[0] = 0x43; header[1] = 0x80 | (1 << 2) | 3;
        header[8] = 0x40; header[13] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), initiator._cmdSn);
        var keys = $"InitiatorName=iqn.2026-10.example.test:initiator\0SessionType=Normal\0TargetName={targetName}\0" +
                   "HeaderDigest=None\0DataDigest=None\0ImmediateData=Yes\0MaxRecvDataSegmentLength=65536\0";
        var (response, _) = await initiator.ExchangeAsync(header, Encoding.ASCII.GetBytes(keys));
        if (response[0] != 0x23 || response[36] != 0) throw new IOException($"Login refused: class {response[36]}, detail {response[37]}.");
        return initiator;
    }

    public async Task WriteAsync(uint lba, byte[] data)
    {
        var (response, _) = await ExchangeAsync(Command(0x2A, 0xA1, lba, data.Length), data);
        if (response[0] != 0x21 || response[3] != 0) throw new IOException($"WRITE(10) status {response[3]}.");
    }

    public async Task<byte[]> ReadAsync(uint lba, int length)
    {
        var result = new byte[length];
        var (pdu, data) = await ExchangeAsync(Command(0x28, 0xC1, lba, length), []);
        while (true)
        {
            if (pdu[0] == 0x25)
            {
                data.CopyTo(result, (int)BinaryPrimitives.ReadUInt32BigEndian(pdu.AsSpan(40)));
                if ((pdu[1] & 0x01) != 0) return pdu[3] == 0 ? result : throw new IOException($"READ(10) status {pdu[3]}.");
            }
            else if (pdu[0] == 0x21) return pdu[3] == 0 ? result : throw new IOException($"READ(10) status {pdu[3]}.");
            (pdu, data) = await ReceiveAsync();
        }
    }

    private byte[] Command(byte operation, byte flags, uint lba, int length)
    {
        var header = new byte[48];
        header[0] = 0x01; header[1] = flags;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(20), (uint)length);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(24), _cmdSn++);
        header[32] = operation;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(34), lba);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(39), (ushort)(length / 512));
        return header;
    }

    private async Task<(byte[] Header, byte[] Data)> ExchangeAsync(byte[] header, byte[] data)
    {
        header[5] = (byte)(data.Length >> 16); header[6] = (byte)(data.Length >> 8); header[7] = (byte)data.Length;
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(16), ++_tag);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(28), _expStatSn);
        await _stream.WriteAsync(header);
        await _stream.WriteAsync(data);
        await _stream.WriteAsync(new byte[(4 - data.Length % 4) % 4]);
        return await ReceiveAsync();
    }

    private async Task<(byte[] Header, byte[] Data)> ReceiveAsync()
    {
        var header = new byte[48];
        await _stream.ReadExactlyAsync(header);
        var length = (header[5] << 16) | (header[6] << 8) | header[7];
        var data = new byte[length + (4 - length % 4) % 4];
        await _stream.ReadExactlyAsync(data);
        if (header[0] is 0x21 or 0x23 || (header[0] == 0x25 && (header[1] & 0x01) != 0))
            _expStatSn = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(24)) + 1;
        return (header, data[..length]);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
