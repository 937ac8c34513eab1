/*
 * Immutable record that identifies a disk by Guid and holds its name, cache byte limit, drive
 * letter and automount flag.
 */
namespace BelviFen.Management;

public sealed record UpdateDiskRequest(
    Guid DiskId,
    string DisplayName,
    long CacheLimitBytes,
    char DriveLetter,
    bool AutoMount);
