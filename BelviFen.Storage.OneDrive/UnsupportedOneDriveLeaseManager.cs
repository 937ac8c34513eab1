/*
 * Lease manager that refuses leasing: acquire, renew and release return faulted tasks carrying
 * NotSupportedException rather than throwing synchronously, so the failure appears when the caller
 * awaits. State queries succeed and report no lease. One shared instance serves every provider.
 */
using BelviFen.Leasing;

namespace BelviFen.Storage.OneDrive;

/// <summary>Fail-closed: zdalny lease dla OneDrive Personal nie jest obsługiwany.</summary>
internal sealed class UnsupportedOneDriveLeaseManager:IRemoteLeaseManager
{
    public static UnsupportedOneDriveLeaseManager Instance{get;}=new();
    /// <summary>
    /// A fresh exception is created for each call, so faulted tasks never share an exception
    /// object.
    /// </summary>
    private static NotSupportedException Error()=>new("OneDrive Personal nie zapewnia bezpiecznego portable lease. Użyj installation-bound ownership.");
    public ValueTask<LeaseHandle> AcquireAsync(Guid diskId,Guid installationId,Guid instanceId,CancellationToken cancellationToken=default)=>ValueTask.FromException<LeaseHandle>(Error());
    public ValueTask<LeaseHandle> RenewAsync(LeaseHandle ownedLease,CancellationToken cancellationToken=default)=>ValueTask.FromException<LeaseHandle>(Error());
    public ValueTask ReleaseAsync(LeaseHandle ownedLease,CancellationToken cancellationToken=default)=>ValueTask.FromException(Error());
    /// <summary>
    /// Returns null instead of failing, so state checks can run without error handling.
    /// </summary>
    public ValueTask<LeaseHandle?> GetStateAsync(CancellationToken cancellationToken=default)=>ValueTask.FromResult<LeaseHandle?>(null);
}
