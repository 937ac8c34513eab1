namespace BelviFen.Leasing;

/// <summary>
/// The lease.json document. FormatVersion and Mode keep their defaults when a lease is acquired,
/// and RevisionedRemoteLeaseManager accepts nothing else when it reads one back.
/// </summary>
public sealed record RemoteLeaseDocument
{
    public int FormatVersion { get; init; } = 1;
    public Guid DiskId { get; init; }
    public Guid LeaseId { get; init; }
    public Guid InstallationId { get; init; }
    public Guid InstanceId { get; init; }
    public DateTimeOffset AcquiredUtc { get; init; }
    public DateTimeOffset RenewedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public long FencingToken { get; init; }
    public string Mode { get; init; } = "ReadWrite";
}
