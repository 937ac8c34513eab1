/*
 * Holds configurable time limits for remote flushes: total duration, stall timeout and progress
 * reporting interval.
 */
namespace BelviFen.Management;
public sealed record DiskLifecycleOptions
{
    public TimeSpan RemoteFlushMaximumDuration { get; init; } = TimeSpan.FromMinutes(15);
    public TimeSpan RemoteFlushStallTimeout { get; init; } = TimeSpan.FromMinutes(3);
    public TimeSpan RemoteFlushProgressInterval { get; init; } = TimeSpan.FromSeconds(1);
}
