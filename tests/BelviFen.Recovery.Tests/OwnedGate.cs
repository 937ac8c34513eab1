using BelviFen.Leasing;

namespace BelviFen.Recovery.Tests;

/// <summary>A write gate whose lease is always owned, under the given fencing token.</summary>
internal sealed class OwnedGate(long token = 0) : IRemoteWriteGate
{
    public OwnershipState State => OwnershipState.Owned;
    public long? FencingToken => token;
    public void EnsureLocalWriteAllowed() { }
    public ValueTask EnsureRemoteWriteAllowedAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
}
