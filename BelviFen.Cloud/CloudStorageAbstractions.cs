/*
 * Declares the shared vocabulary for cloud storage providers: a bit-flag set of features a
 * provider may support, immutable records for recovery-copy progress and results and for metric
 * counters, and an exception reporting which capabilities an operation needed against those
 * available.
 */
namespace BelviFen.Cloud;

/// <summary>
/// Each member is its own bit, so a provider's features combine with | and are tested with &amp;;
/// None is zero, so HasFlag(None) is true for any value.
/// </summary>
[Flags]
public enum ProviderCapability
{
    None = 0,
    ConditionalCreate = 1 << 0,
    ConditionalUpdate = 1 << 1,
    RevisionMatch = 1 << 2,
    AtomicReplace = 1 << 3,
    VersionHistory = 1 << 4,
    DeleteByVersion = 1 << 5,
    FolderBrowser = 1 << 6,
    OAuth = 1 << 7,
    RefreshTokens = 1 << 8,
    ServerSideHash = 1 << 9,
    RangeRead = 1 << 10,
    ParallelUpload = 1 << 11,
    ResumableUpload = 1 << 12,
    ServerSideFileCopy = 1 << 13,
    ServerSideTreeCopy = 1 << 14,
    InstallationBoundOwnership = 1 << 15,
    RecoveryFork = 1 << 16,
}

public sealed record ProviderRecoveryCopyProgress(
    int ObjectsCompleted,
    int ObjectsTotal,
    long BytesCompleted,
    long BytesTotal,
    string? CurrentKey = null);

public sealed record ProviderRecoveryCopyResult(
    string DestinationFolderOpaqueId,
    int ObjectsCopied,
    long BytesCopied,
    string? ProviderOperationId = null);

public sealed record ProviderMetricsSnapshot(
    long GetCount,
    long PutCount,
    long BytesDownloaded,
    long BytesUploaded,
    double AverageLatencyMilliseconds,
    long Retries,
    long RateLimitEvents,
    long AuthenticationRefreshes,
    long Conflicts);

/// <summary>
/// Carrying both flag sets lets a caller work out the missing features, for example Required &amp;
/// ~Available.
/// </summary>
public sealed class ProviderCapabilityException : InvalidOperationException
{
    public ProviderCapabilityException(
        string message,
        ProviderCapability required,
        ProviderCapability available)
        : base(message)
    {
        Required = required;
        Available = available;
    }

    public ProviderCapability Required { get; }

    public ProviderCapability Available { get; }
}
