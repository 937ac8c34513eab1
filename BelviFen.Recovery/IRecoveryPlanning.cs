/*
 * Contracts for recovery work: planning a repair for a disk and carrying out the resulting plan,
 * exporting and checking a VHDX image built from an IIntegrityRecoveryStore, reading revisions a
 * cloud provider keeps, and running a fork transaction. Only signatures are declared, so any order
 * comes from their shapes. The coordinator's ExecuteAsync takes a RecoveryForkPlan of the kind
 * AnalyzeAsync returns, and every fork operation after source capture and estimation works from
 * such a plan. ResumeAsync takes only a transaction id, not a plan.
 */
namespace BelviFen.Recovery;

using BelviFen.Storage.Chunk;

public interface IRecoveryPlanner
{
    ValueTask<RepairPlan> AnalyzeRepairAsync(Guid diskId, CancellationToken cancellationToken = default);
}

public interface IRepairExecutor
{
    /// <summary>
    /// The progress callback takes two ints and a string; their meaning is left to implementations.
    /// </summary>
    ValueTask<RepairExecutionReport> ExecuteRepairAsync(RepairPlan plan, Action<int, int, string>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IVhdxExporter
{
    ValueTask<VhdxExportReport> ExportAsync(VhdxExportOptions options, IIntegrityRecoveryStore source,
        Action<VhdxExportProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the chunk size separately because chunk offsets in the image depend on it; the result
    /// is an int count.
    /// </summary>
    ValueTask<int> VerifyAsync(string vhdxPath, IIntegrityRecoveryStore source, int chunkSize,
        Action<VhdxExportProgress>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>Abstraction for reading revisions retained by a cloud provider.</summary>
public interface IProviderRevisionSource
{
    ValueTask<IReadOnlyList<ProviderRevisionCandidate>> ListRevisionsAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// A revision is addressed by the object key plus a provider revision string, and its whole
    /// content comes back as one byte array.
    /// </summary>
    ValueTask<byte[]> ReadRevisionAsync(string key, string revision, CancellationToken cancellationToken = default);
}

/// <summary>
/// Plans, executes and resumes a fork transaction.
/// </summary>
public interface IRecoveryForkCoordinator
{
    ValueTask<RecoveryForkPlan> AnalyzeAsync(string providerId, Guid sourceDiskId, Guid destinationInstallationId,
        string sourceLocationOpaqueId, string destinationParentOpaqueId, string destinationFolderName,
        CancellationToken cancellationToken = default);
    ValueTask<RecoveryForkReport> ExecuteAsync(RecoveryForkPlan plan, IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Only the transaction id is passed in; no plan or destination comes from the caller.
    /// </summary>
    ValueTask<RecoveryForkReport> ResumeAsync(Guid transactionId, IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IRecoveryForkOperations
{
    ValueTask<RecoveryForkSourceSnapshot> CaptureSourceAsync(string sourceLocationOpaqueId,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns both the byte estimate and a string naming the method used to obtain it.
    /// </summary>
    ValueTask<(long RequiredBytes, string Method)> EstimateAsync(string sourceLocationOpaqueId,
        RecoveryForkSourceSnapshot snapshot, CancellationToken cancellationToken = default);
    ValueTask<string> PreparePendingDestinationAsync(RecoveryForkPlan plan, CancellationToken cancellationToken = default);
    /// <summary>
    /// existingOperationId is nullable, so a copy can be started with no earlier operation id.
    /// </summary>
    ValueTask<string> StartOrResumeCopyAsync(RecoveryForkPlan plan, string destinationLocationOpaqueId,
        string? existingOperationId, CancellationToken cancellationToken = default);
    ValueTask<RecoveryForkCopyCompletion> WaitForCopyAsync(RecoveryForkPlan plan, string destinationLocationOpaqueId,
        string providerOperationId, IProgress<RecoveryForkProgress>? progress = null, CancellationToken cancellationToken = default);
    ValueTask<bool> IsSourceUnchangedAsync(RecoveryForkPlan plan, CancellationToken cancellationToken = default);
    ValueTask VerifyDestinationAsync(RecoveryForkPlan plan, string destinationLocationOpaqueId,
        IProgress<RecoveryForkProgress>? progress = null, CancellationToken cancellationToken = default);
    ValueTask ActivateDestinationAsync(RecoveryForkPlan plan, string destinationLocationOpaqueId,
        CancellationToken cancellationToken = default);
    ValueTask MarkDestinationFailedAsync(RecoveryForkPlan plan, string destinationLocationOpaqueId,
        string error, CancellationToken cancellationToken = default);
}
