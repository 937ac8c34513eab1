/*
 * Declares the lease lifecycle for a disk. Acquire takes disk, installation and instance ids.
 * Renew and release take back an owned handle. The state read returns a nullable handle.
 */
namespace BelviFen.Leasing;

/// <summary>Zdalny operacyjny lease wymagany przed każdym mutacyjnym dostępem do Drive.</summary>
public interface IRemoteLeaseManager
{
    ValueTask<LeaseHandle> AcquireAsync(Guid diskId, Guid installationId, Guid instanceId, CancellationToken cancellationToken = default);
    ValueTask<LeaseHandle> RenewAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default);
    ValueTask ReleaseAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default);
    ValueTask<LeaseHandle?> GetStateAsync(CancellationToken cancellationToken = default);
}
