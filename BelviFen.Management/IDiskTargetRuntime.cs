/*
 * Contract for the runtime that serves disk targets. StartAsync takes a configuration, and every
 * other member acts on a disk by its id: marking it mounted, suspending and resuming writes,
 * flushing to local and remote storage, integrity scans with an optional progress callback, status
 * reads and stopping.
 */
using BelviFen.Storage.Chunk;

namespace BelviFen.Management;

public interface IDiskTargetRuntime
{
    Task StartAsync(DiskConfiguration disk, CancellationToken cancellationToken);
    void MarkMounted(Guid diskId);
    void SuspendWrites(Guid diskId);
    void ResumeWrites(Guid diskId);
    Task StopServingAsync(Guid diskId, CancellationToken cancellationToken);
    Task FlushLocalAsync(Guid diskId, CancellationToken cancellationToken);
    Task FlushRemoteAsync(Guid diskId, CancellationToken cancellationToken);
    Task<IntegrityScanReport> ScanIntegrityAsync(
        Guid diskId,
        IntegrityScanMode mode,
        Action<IntegrityScanProgress>? progress,
        CancellationToken cancellationToken);
    DiskRuntimeStatus GetStatus(Guid diskId);
    Task StopAsync(Guid diskId, CancellationToken cancellationToken);
}
