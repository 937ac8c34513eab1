/*
 * A lease manager for Google Drive that refuses to lease. Acquire, renew and release return a
 * faulted ValueTask holding NotSupportedException, so the error appears on await rather than at
 * the call. The shared Instance holds no state.
 */
using BelviFen.Leasing;

namespace BelviFen.Storage.GoogleDrive;

internal sealed class UnsupportedGoogleDriveLeaseManager : IRemoteLeaseManager
{
    public static UnsupportedGoogleDriveLeaseManager Instance { get; } = new();
    private static NotSupportedException Error() => new("Google Drive nie zapewnia potwierdzonego CAS dla portable lease. Użyj installation-bound ownership i Recovery Fork.");
    public ValueTask<LeaseHandle> AcquireAsync(Guid diskId, Guid installationId, Guid instanceId, CancellationToken cancellationToken = default) => ValueTask.FromException<LeaseHandle>(Error());
    public ValueTask<LeaseHandle> RenewAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default) => ValueTask.FromException<LeaseHandle>(Error());
    public ValueTask ReleaseAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default) => ValueTask.FromException(Error());
    /// <summary>
    /// Reports that no lease exists instead of failing, so state queries still succeed.
    /// </summary>
    public ValueTask<LeaseHandle?> GetStateAsync(CancellationToken cancellationToken = default) => ValueTask.FromResult<LeaseHandle?>(null);
}
