/*
 * Holds one disk's settings as an immutable record. The identity, storage provider and path,
 * logical size, cache path and target name must be set at creation; the rest fall back to
 * defaults.
 */
namespace BelviFen.Management;

public sealed record DiskConfiguration
{
    public required Guid DiskId { get; init; }
    public required string DisplayName { get; init; }
    public required StorageProvider Provider { get; init; }

    public required string RemotePath { get; init; }

    public required long LogicalSize { get; init; }
    public int ChunkSize { get; init; } = 4 * 1024 * 1024;
    public int SectorSize { get; init; } = 512;
    public required string CachePath { get; init; }
    /// <summary>
    /// The 10L literal makes the product long arithmetic, because 10 GiB (10,737,418,240) would
    /// overflow int.
    /// </summary>
    public long CacheLimitBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public char PreferredDriveLetter { get; init; } = 'E';
    public required string TargetIqn { get; init; }
    public int TargetPort { get; init; } = 3260;
    public bool AutoMount { get; init; } = true;
    public bool NewDiskPendingInitialization { get; init; }
    public string? CredentialId { get; init; }
    public int LeaseTtlSeconds { get; init; } = 60;
    public int LeaseRenewIntervalSeconds { get; init; } = 20;

    /// <summary>
    /// "DR" plus the 32 hex digits of the N format is exactly 34 characters, so the slice keeps the
    /// whole string.
    /// </summary>
    public string DeviceSerial => $"DR{DiskId:N}"[..34];
}
