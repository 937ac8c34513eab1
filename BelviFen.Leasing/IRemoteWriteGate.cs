namespace BelviFen.Leasing;

/// <summary>Kryterium blokujące lokalne zapisy i upload chunków/indeksu bez poprawnego lease.</summary>
public interface IRemoteWriteGate
{
    OwnershipState State { get; }
    /// <summary>
    /// Null when no lease is held; otherwise the token to attach to remote writes.
    /// </summary>
    long? FencingToken { get; }
    void EnsureLocalWriteAllowed();
    /// <summary>
    /// Throws when the current lease does not permit a remote write.
    /// </summary>
    ValueTask EnsureRemoteWriteAllowedAsync(CancellationToken cancellationToken = default);
}
