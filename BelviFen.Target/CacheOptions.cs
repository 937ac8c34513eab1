/*
 * Holds the init-only settings of the local chunk cache, which the startup code turns into
 * TimeSpan-based cache store options.
 */
namespace BelviFen.Target;

public sealed class CacheOptions
{
    public string Path { get; init; } = @"C:\ProgramData\BelviFen\Cache";
    /// <summary>
    /// 10 × 1024³ = 10,737,418,240 bytes (10 GiB).
    /// </summary>
    public long MaxSizeBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public int UploadConcurrency { get; init; } = 4;
    public int MaxUploadAttempts { get; init; } = 3;
    public int UploadDelayMilliseconds { get; init; } = 1000;
    public int ScanIntervalSeconds { get; init; } = 2;
    public int StatusIntervalSeconds { get; init; } = 30;
    public int ShutdownTimeoutSeconds { get; init; } = 30;
}
