/*
 * Exposes a dirty count alongside a cancellable asynchronous remote flush.
 */
namespace BelviFen.Storage.Chunk;

public interface IRemoteFlushableChunkStore
{
    int DirtyCount { get; }

    ValueTask FlushRemoteAsync(CancellationToken cancellationToken = default);
}
