namespace BelviFen.Storage.Chunk;

/// <summary>
/// Missing means the chunk is simply not cached locally, which is not a fault.
/// </summary>
public sealed record LocalRecoveryChunkInspection(
    string Key,
    LocalRecoveryChunkState State,
    string? Sha256 = null,
    string? Message = null);
