/*
 * Immutable description of one chunk for integrity checks: its key, index, size, hash, remote
 * revision and generation.
 */
namespace BelviFen.Storage.Chunk;

public sealed record IntegrityChunkDescriptor(
    string Key,
    long ChunkIndex,
    long Size,
    string Sha256,
    string? RemoteRevision,
    long Generation,
    DateTimeOffset UpdatedUtc);
