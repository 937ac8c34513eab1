/*
 * Declares immutable data contracts for diagnostics and integrity work: a snapshot of service,
 * disk, cache, lease and chunk-integrity state, and two requests that name a disk by id for
 * scanning or repair analysis.
 */
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Management;

/// <summary>
/// Every member after LastSync has a default, so a caller may pass only the first twelve values;
/// the rest then read as NoLease, Healthy, NotInitialized, zero chunk counts and null.
/// </summary>
public sealed record DiagnosticsSnapshot(
    string BelviFenService,
    string IscsiService,
    int ConfiguredDisks,
    int MountedDisks,
    string TargetStatus,
    string DropboxStatus,
    string CachePath,
    long CacheUsageBytes,
    long CacheLimitBytes,
    int DirtyChunks,
    long DirtyBytes,
    DateTimeOffset? LastSync,
    OwnershipState Ownership = OwnershipState.NoLease,
    string? LeaseId = null,
    long? FencingToken = null,
    DateTimeOffset? LastLeaseRenew = null,
    DateTimeOffset? LeaseExpires = null,
    DiskHealthState Health = DiskHealthState.Healthy,
    IntegrityProtectionState IntegrityProtection = IntegrityProtectionState.NotInitialized,
    int AllocatedChunks = 0,
    int VerifiedChunks = 0,
    int CorruptedChunks = 0,
    int MissingChunks = 0,
    DateTimeOffset? LastQuickScan = null,
    DateTimeOffset? LastFullScan = null,
    string? LastIntegrityError = null);

/// <summary>
/// Mode selects the kind of integrity scan.
/// </summary>
public sealed record IntegrityScanRequest(Guid DiskId, IntegrityScanMode Mode);

public sealed record AnalyzeRepairRequest(Guid DiskId);
