using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelviFen.Storage.Cache;

public enum CacheEntryState
{
    Missing,
    Clean,
    Dirty,
    Uploading,
    Corrupted,
}

internal sealed class CacheMetadata
{
    public int FormatVersion { get; init; } = 5;
    public Dictionary<string, CacheEntry> Entries { get; init; } = new(StringComparer.Ordinal);
    public HashSet<string> CompletePrefixes { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Ordinal comparers keep key matching byte-exact and culture-independent, the same as the
    /// journal keys.
    /// </summary>
    public HashSet<string> RemotePresentKeys { get; init; } = new(StringComparer.Ordinal);
}

internal sealed record CacheEntry
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required CacheEntryState State { get; init; }
    public required long Size { get; init; }
    public required long LastAccessUtcTicks { get; init; }
    public required long Version { get; init; }
    public string? RemoteRevision { get; init; }
    /// <summary>
    /// Null when the entry was written without a fencing token; journal records store that case as
    /// 0.
    /// </summary>
    public long? DirtyFencingToken { get; init; }
    public string? Sha256 { get; init; }
}

internal sealed record WalRecord(string Key, long Version, byte[] Data, long? FencingToken, string Sha256)
{
    private const uint Magic = 0x4452574C; // DRWL
    private const int CurrentFormatVersion = 3;

    public static byte[] Serialize(string key, long version, ReadOnlyMemory<byte> data, long? fencingToken = null)
    {
        var keyBytes = Encoding.UTF8.GetBytes(key);
        var hash = SHA256.HashData(data.Span);
        // Fixed 64-byte header: magic, format version, data version, key length, data length,
        // fencing token (bytes 24-31) and SHA-256 (bytes 32-63), then key and data.
        var buffer = new byte[64 + keyBytes.Length + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0, 4), Magic);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(4, 4), CurrentFormatVersion);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8, 8), version);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(16, 4), keyBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(20, 4), data.Length);
        // A null token is written as 0, and reading turns 0 or less back into null, so 0 can't be
        // a real token.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24, 8), fencingToken ?? 0);
        hash.CopyTo(buffer.AsSpan(32, 32));
        keyBytes.CopyTo(buffer.AsSpan(64));
        data.Span.CopyTo(buffer.AsSpan(64 + keyBytes.Length));
        return buffer;
    }

    public static WalRecord Deserialize(byte[] bytes, string path)
    {
        // The 24-byte minimum is the format 1 header; longer headers for later formats are checked
        // by the exact length test below.
        if (bytes.Length < 24 || BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(0, 4)) != Magic)
        {
            throw new InvalidDataException($"WAL '{path}' ma niepoprawny nagłówek.");
        }

        var formatVersion = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4, 4));
        if (formatVersion is not 1 and not 2 and not CurrentFormatVersion)
        {
            throw new InvalidDataException($"WAL '{path}' ma nieobsługiwaną wersję {formatVersion}.");
        }

        var version = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8, 8));
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16, 4));
        var dataLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(20, 4));
        // Format 1 has no fencing token, format 2 adds it, format 3 adds the hash; older journal
        // files still replay.
        var headerLength = formatVersion switch
        {
            1 => 24,
            2 => 32,
            _ => 64,
        };
        // The sum is done in long so two large int lengths can't overflow and pass; the file must
        // match exactly, so truncated or padded records fail.
        if (keyLength <= 0 || dataLength < 0 || (long)headerLength + keyLength + dataLength != bytes.Length)
        {
            throw new InvalidDataException($"WAL '{path}' ma niepoprawne długości pól.");
        }

        var fencingTokenValue = formatVersion == 1 ? 0L : BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(24, 8));
        var key = Encoding.UTF8.GetString(bytes, headerLength, keyLength);
        var data = bytes.AsSpan(headerLength + keyLength, dataLength).ToArray();
        var actualHash = SHA256.HashData(data);
        // Only format 3 carries a stored hash; older records are accepted unchecked but still get
        // a computed hash for the returned record.
        if (formatVersion == CurrentFormatVersion && !CryptographicOperations.FixedTimeEquals(bytes.AsSpan(32, 32), actualHash))
        {
            throw new InvalidDataException($"WAL '{path}' ma niezgodny SHA-256; recovery zostało zatrzymane.");
        }

        return new WalRecord(
            key,
            version,
            data,
            fencingTokenValue > 0 ? fencingTokenValue : null,
            Convert.ToHexString(actualHash));
    }
}
