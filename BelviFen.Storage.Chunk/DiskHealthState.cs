namespace BelviFen.Storage.Chunk;

/// <summary>
/// Unknown is the zero default, used before anything about the disk is known.
/// </summary>
public enum DiskHealthState
{
    Unknown = 0,
    Healthy = 1,
    Warning = 2,
    Degraded = 3,
    Critical = 4,
    Verifying = 5,
    Inactive = 6,
    Corrupted = 7,
    RecoveryRequired = 8,
    RemoteUnavailable = 9
}
