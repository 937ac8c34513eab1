/*
 * Immutable records used to estimate, request and track a provider-side copy of a prepared
 * recovery folder.
 */
using System;

namespace BelviFen.Cloud;
public sealed record ProviderRecoveryEstimate(
    int ObjectCount,
    long AllocatedBytes,
    long RequiredAdditionalBytes,
    bool PayloadStaysInsideProvider,
    string Method)
{
}

/// <summary>
/// The destination is a new folder created under the given parent; the disk ids identify the source
/// and the target disk.
/// </summary>
public sealed record ProviderRecoveryCopyRequest(
    string SourceFolderOpaqueId,
    string DestinationParentOpaqueId,
    string DestinationFolderName,
    Guid SourceDiskId,
    Guid DestinationDiskId)
{
}

/// <summary>
/// Provider-owned operation that copies an already prepared recovery folder.
/// </summary>
public sealed record ProviderRecoveryOperation(
    string OperationId,
    string? DestinationFolderOpaqueId = null)
{
}
