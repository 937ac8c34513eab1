/*
 * Immutable positional records carry integrity-check data: per-key issues, scan progress counters,
 * a finished scan report and a runtime status snapshot, all compared by value.
 */
namespace BelviFen.Storage.Chunk;

/// <summary>
/// The hash and revision parameters default to null, so an issue can be built from key, state and
/// message alone.
/// </summary>
public sealed record IntegrityIssue(
    string Key,
    IntegrityChunkState State,
    string Message,
    string? ExpectedSha256 = null,
    string? ActualSha256 = null,
    string? RemoteRevision = null);

public sealed record IntegrityScanProgress(int ChunksChecked, int ChunksTotal, long BytesChecked, long BytesTotal, int Errors, string? CurrentKey = null);

/// <summary>
/// The counts are stored as given and are not derived from Issues.
/// </summary>
public sealed record IntegrityScanReport(
    IntegrityScanMode Mode,
    bool Success,
    int ChunksChecked,
    long BytesChecked,
    int Corrupted,
    int Missing,
    int Conflicts,
    TimeSpan Duration,
    DateTimeOffset CompletedUtc,
    IReadOnlyList<IntegrityIssue> Issues);

public sealed record IntegrityRuntimeStatus(
    IntegrityProtectionState Protection,
    DiskHealthState Health,
    int ChunksAllocated,
    int ChunksVerified,
    int Corrupted,
    int Missing,
    DateTimeOffset? LastQuickScan,
    DateTimeOffset? LastFullScan,
    string? LastError);
