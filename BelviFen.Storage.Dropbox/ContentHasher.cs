using System.Buffers;
using System.Security.Cryptography;

namespace BelviFen.Storage.Dropbox;

/// <summary>
/// Dropbox content_hash: SHA-256 of each 4 MiB block of the content, then SHA-256 of the
/// concatenated block digests, as lower-case hex. Empty content hashes no blocks.
/// </summary>
internal static class ContentHasher
{
    private const int BlockSize = 4 * 1024 * 1024;

    public static string ComputeHash(Stream stream)
    {
        using var digests = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Called for every chunk read and written, so the 4 MiB block buffer is rented.
        var block = ArrayPool<byte>.Shared.Rent(BlockSize);
        try
        {
            int filled;
            while ((filled = stream.ReadAtLeast(block.AsSpan(0, BlockSize), BlockSize, throwOnEndOfStream: false)) > 0)
            {
                digests.AppendData(SHA256.HashData(block.AsSpan(0, filled)));
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(block);
        }

        return Convert.ToHexStringLower(digests.GetHashAndReset());
    }
}
