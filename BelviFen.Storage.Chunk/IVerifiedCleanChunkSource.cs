/*
 * Looks up data by key and expected SHA-256; the result may be null.
 */
namespace BelviFen.Storage.Chunk;

public interface IVerifiedCleanChunkSource
{
    ValueTask<byte[]?> TryReadVerifiedCleanAsync(string key, string expectedSha256, CancellationToken cancellationToken = default);
}
