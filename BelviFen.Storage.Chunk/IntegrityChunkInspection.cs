namespace BelviFen.Storage.Chunk;

/// <summary>
/// RemoteExists is false only when the remote copy is missing.
/// </summary>
public sealed record IntegrityChunkInspection(
    IntegrityChunkDescriptor Descriptor,
    IntegrityChunkState State,
    bool RemoteExists,
    string? ObservedRevision,
    string? ActualSha256,
    string? Message);
