/*
 * Immutable records describe a fork copy between disks: a plan, progress snapshots, the copy's
 * outcome, and a final report that carries the plan's transaction and disk ids alongside the
 * copied counts.
 */
using System;

namespace BelviFen.Recovery;

public sealed record RecoveryForkPlan(
    Guid TransactionId,
    string ProviderId,
    Guid SourceDiskId,
    Guid DestinationDiskId,
    Guid DestinationInstallationId,
    string SourceLocationOpaqueId,
    string DestinationParentOpaqueId,
    string DestinationFolderName,
    RecoveryForkSourceSnapshot SourceSnapshot,
    long RequiredAdditionalBytes,
    string CopyMethod,
    DateTimeOffset CreatedUtc);

/// <summary>
/// Each count appears as a completed and total pair, so a fraction done can be derived from either
/// pair.
/// </summary>
public sealed record RecoveryForkProgress(
    RecoveryForkTransactionState State,
    int ObjectsCompleted,
    int ObjectsTotal,
    long BytesCompleted,
    long BytesTotal,
    string Message);

public sealed record RecoveryForkCopyCompletion(
    string DestinationLocationOpaqueId,
    int ObjectsCopied,
    long BytesCopied);

/// <summary>
/// Its destination and counts repeat the fields of RecoveryForkCopyCompletion.
/// </summary>
public sealed record RecoveryForkReport(
    Guid TransactionId,
    Guid SourceDiskId,
    Guid DestinationDiskId,
    string DestinationLocationOpaqueId,
    int ObjectsCopied,
    long BytesCopied,
    DateTimeOffset CompletedUtc);
