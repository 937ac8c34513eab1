/*
 * Names disk ownership states, including transitional and uncertain ones.
 */
namespace BelviFen.Leasing;

/// <summary>Model ownershipu dysku.</summary>
public enum OwnershipState
{
    NoLease,
    Acquiring,
    Owned,
    Renewing,
    OwnershipUncertain,
    OwnershipLost,
    Releasing
}
