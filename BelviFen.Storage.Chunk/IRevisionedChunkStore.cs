/*
 * Extends IChunkStore with revisioned reads, create-if-absent writes, and writes and deletes
 * conditioned on an expected revision; implementations are also asynchronously disposable.
 */
namespace BelviFen.Storage.Chunk;

public interface IRevisionedChunkStore : IChunkStore, IAsyncDisposable
{
    ValueTask<RevisionedChunkObject> ReadRevisionedAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the write and delete below, creation takes no expected revision.
    /// </summary>
    ValueTask<RevisionedChunkMetadata> CreateIfAbsentAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);
    ValueTask<RevisionedChunkMetadata> WriteIfRevisionAsync(string key, ReadOnlyMemory<byte> data, string expectedRevision, CancellationToken cancellationToken = default);
    ValueTask DeleteIfRevisionAsync(string key, string expectedRevision, CancellationToken cancellationToken = default);
}
