/*
 * Immutable record returned by the manager's acquire and renew calls, optionally carrying the
 * replaced lease.
 */
using System;

namespace BelviFen.Leasing
{
    public sealed record LeaseHandle(
        RemoteLeaseDocument Lease,
        string Revision,
        DateTimeOffset ServerModifiedUtc,
        DateTimeOffset AuthoritativeExpiresUtc,
        RemoteLeaseDocument ReplacedLease = null);
}
