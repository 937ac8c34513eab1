/*
 * Defines the point-in-time lease view the coordinator reports, and three IOException subtypes for
 * lease conflicts, lost ownership and recovery conflicts.
 */
using System;
using System.IO;

namespace BelviFen.Leasing
{
    /// <summary>
    /// Lease fields are nullable because GetSnapshot fills them from the owned handle, so all are
    /// null when no lease is held.
    /// </summary>
    public sealed record LeaseSnapshot(
        OwnershipState State,
        Guid? LeaseId,
        Guid? InstallationId,
        Guid? InstanceId,
        long? FencingToken,
        DateTimeOffset? LastRenewUtc,
        DateTimeOffset? ExpiresUtc,
        string Error = null);

    public sealed class LeaseConflictException : IOException
    {
        /// <summary>
        /// The current lease document is whatever the thrower passes, and null when none is given.
        /// </summary>
        public LeaseConflictException(string message, RemoteLeaseDocument current = null, Exception inner = null) : base(message, inner)
            => CurrentLease = current;
        public RemoteLeaseDocument CurrentLease { get; }
    }
    public sealed class LeaseOwnershipLostException : IOException
    {
        public LeaseOwnershipLostException(string message, Exception inner = null) : base(message, inner) { }
    }
    public sealed class RecoveryConflictException : IOException
    {
        public RecoveryConflictException(string message) : base(message) { }
    }
}
