/*
 * Immutable records carrying data for recovery-fork setup, disconnect outcomes, disk listings and
 * folder listings; as records they compare by value, so two instances with equal fields are equal.
 */
namespace BelviFen.Management;

public sealed record RecoveryForkPreparation(
    Guid TransactionId,
    Guid DestinationDiskId,
    int ObjectCount,
    long AllocatedBytes,
    long RequiredAdditionalBytes,
    string CopyMethod,
    string? DestinationFolderName = null);

public sealed record BeginRecoveryForkRequest(
    Guid TransactionId,
    string DisplayName,
    long CacheLimitBytes,
    char DriveLetter,
    bool AutoMount,
    string? CachePath = null);

public sealed record DisconnectResult(
    bool Disconnected,
    int DirtyChunks,
    long DirtyBytes,
    string? Message = null);

/// <summary>
/// Pairs a disk's stored configuration with its runtime status in one value.
/// </summary>
public sealed record ManagementDiskView(
    DiskConfiguration Configuration,
    DiskRuntimeStatus Status);

public sealed record DropboxFolderView(
    string Name,
    string Path,
    string? DisplayPath = null,
    string? ParentPath = null);
