/*
 * Defines optional services a provider can expose beside storage: metric snapshots, a recovery
 * copy, authentication state with disconnect, and folder listing and creation under opaque parent
 * ids. A recovery copy can be estimated first, and the operation returned when it is started or
 * resumed is then awaited to completion with progress.
 */
namespace BelviFen.Cloud;

public interface IProviderMetrics
{
    ProviderMetricsSnapshot Snapshot();
}

public interface IProviderRecoveryCopy
{
    ValueTask<ProviderRecoveryEstimate> EstimateAsync(
        string sourceFolderOpaqueId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing an earlier operation id asks to resume that copy instead of starting anew; the
    /// returned operation goes to WaitForCompletionAsync with the same request.
    /// </summary>
    ValueTask<ProviderRecoveryOperation> StartOrResumeAsync(
        ProviderRecoveryCopyRequest request,
        string? existingOperationId = null,
        CancellationToken cancellationToken = default);

    ValueTask<ProviderRecoveryCopyResult> WaitForCompletionAsync(
        ProviderRecoveryCopyRequest request,
        ProviderRecoveryOperation operation,
        IProgress<ProviderRecoveryCopyProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IProviderAuthentication
{
    ValueTask<ProviderAuthenticationState> GetStateAsync(
        CancellationToken cancellationToken = default);

    ValueTask DisconnectAsync(
        CancellationToken cancellationToken = default);
}

public interface IProviderBrowser
{
    ValueTask<IReadOnlyList<ProviderFolder>> ListFoldersAsync(
        string opaqueParentId,
        CancellationToken cancellationToken = default);

    ValueTask<ProviderFolder> CreateFolderAsync(
        string opaqueParentId,
        string name,
        CancellationToken cancellationToken = default);
}
