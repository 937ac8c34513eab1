namespace BelviFen.Storage.Chunk;

/// <summary>
/// Whole-object storage under relative, '/'-separated keys. ReadAsync throws
/// ChunkNotFoundException for an absent key; ListAsync yields every key that starts with the
/// prefix, recursively ("" lists everything).
/// </summary>
public interface IChunkStore : IAsyncDisposable
{
    ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken = default);

    ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default);

    ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default);

    IAsyncEnumerable<string> ListAsync(string prefix = "", CancellationToken cancellationToken = default);
}
