/*
 * Extends IChunkStore with stat, read, and writes and deletes that carry a RemoteWriteCondition or
 * RemoteDeleteCondition; implementations are also asynchronously disposable.
 */
namespace BelviFen.Storage.Chunk;

public interface IVersionedObjectStore : IChunkStore, IAsyncDisposable
{
    ValueTask<RemoteObjectInfo> StatAsync(string key, CancellationToken cancellationToken = default);
    ValueTask<RemoteObject> ReadObjectAsync(string key, CancellationToken cancellationToken = default);
    ValueTask<RemoteObjectInfo> WriteObjectAsync(string key, ReadOnlyMemory<byte> data, RemoteWriteCondition condition, CancellationToken cancellationToken = default);
    ValueTask DeleteObjectAsync(string key, RemoteDeleteCondition condition, CancellationToken cancellationToken = default);
}
