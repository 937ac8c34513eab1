/*
 * Declares one asynchronous lookup that returns revisioned chunk metadata for a key.
 */
namespace BelviFen.Storage.Chunk;

public interface IRevisionMetadataStore
{
    ValueTask<RevisionedChunkMetadata> GetRevisionMetadataAsync(string key, CancellationToken cancellationToken = default);
}
