/*
 * Declares one cancellable asynchronous flush operation that returns no result.
 */
namespace BelviFen.Storage.Chunk;

public interface ILocallyFlushableChunkStore
{
    ValueTask FlushAsync(CancellationToken cancellationToken = default);
}
