/*
 * Immutable point-in-time snapshot of one disk's runtime state, combining mount and cloud status,
 * dirty and cache usage, lease ownership, health and integrity scan results.
 */
namespace BelviFen.Management;

using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

/// <summary>
/// Only the first nine values are required; the rest default to no lease, healthy, active
/// protection, zero chunk counts and null error, lease and timestamp values.
/// </summary>
public sealed record DiskRuntimeStatus(Guid DiskId, DiskMountState MountState, CloudState Cloud, int DirtyChunks, long DirtyBytes, long CacheSizeBytes, long CacheLimitBytes, int UploadingChunks, DateTimeOffset? LastRemoteSync, string? Error = null, OwnershipState Ownership = OwnershipState.NoLease, Guid? LeaseId = null, long? FencingToken = null, DateTimeOffset? LastLeaseRenew = null, DateTimeOffset? LeaseExpires = null, DiskHealthState Health = DiskHealthState.Healthy, IntegrityProtectionState IntegrityProtection = IntegrityProtectionState.Active, int AllocatedChunks = 0, int VerifiedChunks = 0, int CorruptedChunks = 0, int MissingChunks = 0, DateTimeOffset? LastQuickScan = null, DateTimeOffset? LastFullScan = null, string? LastIntegrityError = null);
