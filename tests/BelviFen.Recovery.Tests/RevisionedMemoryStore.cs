/*
 * Keeps objects in a dictionary. Every write through Put gets a new revision "rev1", "rev2" and so
 * on from one counter shared by all keys. The conditional calls compare the caller's expected
 * revision with the stored one and throw RemoteWriteConflictException on a mismatch or a missing
 * key; WriteAsync and DeleteAsync ignore revisions. Because the conditions sit inside the argument
 * or return expressions, the conflict exceptions are thrown from the call itself rather than from
 * an awaited result.
 */
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery.Tests;

/// <summary>
/// A provider that keeps its objects in memory, each under the revision its last write gave it, as
/// the revisioned providers do, so the paths that need CAS writes can run.
/// </summary>
internal sealed class RevisionedMemoryStore : IRevisionedChunkStore
{
    /// <summary>
    /// Keys compare ordinally, so "Blocks/x" and "blocks/x" are different objects.
    /// </summary>
    private readonly Dictionary<string, RevisionedChunkObject> _objects = new(StringComparer.Ordinal);
    /// <summary>
    /// Pre-incremented in Put, so the first write gets "rev1". After writes to keys a, b, a, their
    /// revisions are rev3 and rev2.
    /// </summary>
    private int _nextRevision;

    /// <summary>
    /// A missing key throws ChunkNotFoundException through the throw expression.
    /// </summary>
    public ValueTask<RevisionedChunkObject> ReadRevisionedAsync(string key, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(_objects.TryGetValue(key, out var current) ? current : throw new ChunkNotFoundException(key));

    public async ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
        => (await ReadRevisionedAsync(key, cancellationToken)).Data;

    public ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(_objects.ContainsKey(key));

    public ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        Put(key, data);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Any existing object counts as a conflict, whatever its revision.
    /// </summary>
    public ValueTask<RevisionedChunkMetadata> CreateIfAbsentAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(_objects.ContainsKey(key) ? throw new RemoteWriteConflictException(key, "exists") : Put(key, data));

    /// <summary>
    /// A missing key also fails, since IsCurrent is false when there is no object.
    /// </summary>
    public ValueTask<RevisionedChunkMetadata> WriteIfRevisionAsync(string key, ReadOnlyMemory<byte> data, string expectedRevision, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(IsCurrent(key, expectedRevision) ? Put(key, data) : throw new RemoteWriteConflictException(key, "revision changed"));

    public ValueTask DeleteIfRevisionAsync(string key, string expectedRevision, CancellationToken cancellationToken = default)
        => IsCurrent(key, expectedRevision) ? DeleteAsync(key, cancellationToken) : throw new RemoteWriteConflictException(key, "revision changed");

    public ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _objects.Remove(key);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// ToArray snapshots the matching keys first, so callers may delete while enumerating.
    /// </summary>
    public IAsyncEnumerable<string> ListAsync(string prefix = "", CancellationToken cancellationToken = default)
        => _objects.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray().ToAsyncEnumerable();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private bool IsCurrent(string key, string revision) => _objects.TryGetValue(key, out var current) && current.Metadata.Revision == revision;

    private RevisionedChunkMetadata Put(string key, ReadOnlyMemory<byte> data)
    {
        // The data is copied with ToArray, so later changes to the caller's buffer do not alter
        // the stored object; the metadata records its length.
        var metadata = new RevisionedChunkMetadata($"rev{++_nextRevision}", DateTimeOffset.UtcNow, data.Length);
        _objects[key] = new RevisionedChunkObject(data.ToArray(), metadata);
        return metadata;
    }
}
