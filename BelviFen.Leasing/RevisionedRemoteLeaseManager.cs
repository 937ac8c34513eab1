/*
 * Keeps a disk's lease as a JSON object in a revisioned chunk store, next to a separate fence
 * object whose counter is raised by compare-and-swap. Acquire reads the lease, reserves the next
 * fencing token, and then creates or overwrites the lease conditioned on the revision it read. It
 * takes over an existing lease only once the server's modification time plus the TTL has passed.
 * Renew and release re-read the lease and check that the caller still matches it. They then write
 * or delete conditioned on that revision and turn a conflict into ownership loss. Handles carry an
 * expiry computed from server time.
 */
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Leasing;

/// <summary>
/// Lease: dokument lease.json oraz osobny licznik fencing. Renew odświeża RenewedUtc;
/// przejęcie po wygaśnięciu ustawia świeży ExpiresUtc wyłącznie po CAS-owym przejęciu.
/// </summary>
public class RevisionedRemoteLeaseManager : IRemoteLeaseManager
{
    private const string LeaseKey = "lease.json";
    private const string FenceKey = "lease-fence.json";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; lease and fence documents
    /// share these options, so whatever is written here deserializes here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IRevisionedChunkStore _store;
    private readonly RemoteLeaseOptions _options;
    private readonly TimeProvider _time;
    private readonly Action<string>? _log;

    public RevisionedRemoteLeaseManager(IRevisionedChunkStore store, RemoteLeaseOptions options, Action<string>? log = null, TimeProvider? timeProvider = null)
    {
        _store = store;
        _options = options;
        // Options are validated at construction, so invalid settings fail before any store access.
        _options.Validate();
        _log = log;
        // The provider only stamps the document's own timestamps; takeover decisions use server
        // times from store metadata.
        _time = timeProvider ?? TimeProvider.System;
    }

    public async ValueTask<LeaseHandle> AcquireAsync(Guid diskId, Guid installationId, Guid instanceId, CancellationToken cancellationToken = default)
    {
        var currentObject = await TryReadAsync(LeaseKey, cancellationToken).ConfigureAwait(false);
        var current = currentObject is null ? null : DeserializeLease(currentObject.Data);
        // A lease for another disk throws before a fence number is reserved, so that case consumes
        // no token.
        if (current is not null) ValidateLease(current, diskId);

        // The fence is reserved before the expiry check and the lease write, so a refused or
        // lost takeover still consumes a number; tokens rise but may skip values.
        var (fencingToken, serverNowUtc) = await ReserveFencingTokenAsync(diskId, cancellationToken).ConfigureAwait(false);
        if (current is not null)
        {
            // Expiry is measured from the server's modification time, not the ExpiresUtc written
            // by the holder, and compared with the server's time of the fence write, so a skewed
            // local clock cannot shorten or lengthen another owner's lease.
            var authoritativeExpiry = currentObject!.Metadata.ServerModifiedUtc + _options.TimeToLive;
            // Example with a TTL of 30 s: lease modified at 12:00:00 and fence written at 12:00:20
            // gives 12:00:20 < 12:00:30, so a conflict; a fence written at 12:00:31 allows
            // takeover. The holder's installation is not compared, so an unexpired lease held by
            // the same installation also conflicts.
            if (serverNowUtc < authoritativeExpiry)
            {
                _log?.Invoke($"lease conflict disk={diskId} owner={Short(current.InstallationId)} expires={authoritativeExpiry:O}");
                throw new LeaseConflictException("Dysk jest aktualnie używany przez inną instalację BelviFen.", current, null);
            }
        }
        // Local times here are informational; the handle's authoritative expiry comes from the
        // write's server metadata in ToHandle.
        var now = _time.GetUtcNow();
        var lease = new RemoteLeaseDocument
        {
            DiskId = diskId,
            LeaseId = Guid.NewGuid(),
            InstallationId = installationId,
            InstanceId = instanceId,
            AcquiredUtc = now,
            RenewedUtc = now,
            ExpiresUtc = now + _options.TimeToLive,
            FencingToken = fencingToken
        };
        try
        {
            var data = JsonSerializer.SerializeToUtf8Bytes(lease, JsonOptions);
            // With no lease read, only creation is attempted; otherwise the write succeeds only if
            // the revision is unchanged since the read, so two racing takeovers cannot both win.
            var metadata = currentObject is null
                ? await _store.CreateIfAbsentAsync(LeaseKey, data, cancellationToken).ConfigureAwait(false)
                : await _store.WriteIfRevisionAsync(LeaseKey, data, currentObject.Metadata.Revision, cancellationToken).ConfigureAwait(false);
            // The replaced lease is null for a fresh acquire and holds the previous owner's
            // document after a takeover.
            var handle = ToHandle(lease, metadata, current);
            _log?.Invoke($"lease {(current is null ? "acquire" : "takeover")} disk={diskId} " +
                         $"lease={Short(lease.LeaseId)} fencing={fencingToken} expires={handle.AuthoritativeExpiresUtc:O}");
            return handle;
        }
        catch (RemoteWriteConflictException ex)
        {
            _log?.Invoke($"lease acquire conflict disk={diskId} fencing={fencingToken}");
            throw new LeaseConflictException("Równoległa instancja przejęła lease jako pierwsza.", current, ex);
        }
    }

    public async ValueTask<LeaseHandle> RenewAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default)
    {
        // A missing lease means ownership is gone; renew never recreates it.
        var current = await TryReadAsync(LeaseKey, cancellationToken).ConfigureAwait(false) ??
            throw new LeaseOwnershipLostException("Lease nie istnieje; renew został zablokowany.", null);
        var lease = DeserializeLease(current.Data);
        // Comparison is against the document in the caller's handle, so a takeover with a new
        // LeaseId or fencing token makes renew fail before any write.
        EnsureSameOwner(ownedLease.Lease, lease);
        var now = _time.GetUtcNow();
        // Only the two timestamps change; LeaseId, AcquiredUtc and FencingToken are kept, so
        // EnsureSameOwner still matches on the next renew.
        var renewed = lease with { RenewedUtc = now, ExpiresUtc = now + _options.TimeToLive };
        try
        {
            var metadata = await _store.WriteIfRevisionAsync(
                LeaseKey,
                JsonSerializer.SerializeToUtf8Bytes(renewed, JsonOptions),
                current.Metadata.Revision,
                cancellationToken).ConfigureAwait(false);
            // ReplacedLease is carried forward, so takeover information survives renewals.
            var handle = ToHandle(renewed, metadata, ownedLease.ReplacedLease);
            _log?.Invoke($"lease renew disk={renewed.DiskId} lease={Short(renewed.LeaseId)} " +
                         $"fencing={renewed.FencingToken} expires={handle.AuthoritativeExpiresUtc:O}");
            return handle;
        }
        catch (RemoteWriteConflictException ex)
        {
            _log?.Invoke($"lease lost renew-conflict disk={renewed.DiskId} lease={Short(renewed.LeaseId)}");
            throw new LeaseOwnershipLostException("Lease został zmieniony przez inną instancję.", ex);
        }
    }

    public async ValueTask ReleaseAsync(LeaseHandle ownedLease, CancellationToken cancellationToken = default)
    {
        var current = await TryReadAsync(LeaseKey, cancellationToken).ConfigureAwait(false) ??
            throw new LeaseOwnershipLostException("Lease nie istnieje; release został zablokowany.", null);
        var lease = DeserializeLease(current.Data);
        EnsureSameOwner(ownedLease.Lease, lease);
        try
        {
            // Deletion is conditioned on the revision just read, so a change between read and
            // delete leaves the lease in place and reports ownership loss.
            await _store.DeleteIfRevisionAsync(LeaseKey, current.Metadata.Revision, cancellationToken).ConfigureAwait(false);
            _log?.Invoke($"lease release disk={lease.DiskId} lease={Short(lease.LeaseId)} fencing={lease.FencingToken}");
        }
        catch (RemoteWriteConflictException ex)
        {
            throw new LeaseOwnershipLostException("Lease zmienił się w trakcie release; nie został usunięty.", ex);
        }
    }

    public async ValueTask<LeaseHandle?> GetStateAsync(CancellationToken cancellationToken = default)
    {
        var current = await TryReadAsync(LeaseKey, cancellationToken).ConfigureAwait(false);
        // No disk or owner check is made here, and no replaced lease is recorded; a malformed
        // document still throws from DeserializeLease.
        return current is null ? null : ToHandle(DeserializeLease(current.Data), current.Metadata);
    }

    private async ValueTask<(long Token, DateTimeOffset ServerModifiedUtc)> ReserveFencingTokenAsync(Guid diskId, CancellationToken cancellationToken)
    {
        // The loop ends only on a successful reservation or on an exception other than a write
        // conflict; there is no retry limit.
        while (true)
        {
            var current = await TryReadAsync(FenceKey, cancellationToken).ConfigureAwait(false);
            try
            {
                if (current is null)
                {
                    // The first reservation on a disk yields token 1; an existing token 5 yields
                    // 6.
                    var fresh = new FencingState { DiskId = diskId, FencingToken = 1 };
                    var created = await _store.CreateIfAbsentAsync(
                        FenceKey,
                        JsonSerializer.SerializeToUtf8Bytes(fresh, JsonOptions),
                        cancellationToken).ConfigureAwait(false);
                    _log?.Invoke($"fencing token reserved disk={diskId} token={fresh.FencingToken}");
                    return (fresh.FencingToken, created.ServerModifiedUtc);
                }

                var state = JsonSerializer.Deserialize<FencingState>(current.Data, JsonOptions) ??
                    throw new InvalidDataException("lease-fence.json jest pusty.");
                // The disk check makes a fence copied from another disk fail instead of being
                // incremented.
                if (state.FormatVersion != 1 || state.DiskId != diskId || state.FencingToken < 1)
                {
                    throw new InvalidDataException("lease-fence.json jest niezgodny z dyskiem lub formatem.");
                }
                // At long.MaxValue the addition throws OverflowException instead of wrapping
                // negative; it is not caught, so it leaves the loop.
                var next = state with { FencingToken = checked(state.FencingToken + 1) };
                var written = await _store.WriteIfRevisionAsync(
                    FenceKey,
                    JsonSerializer.SerializeToUtf8Bytes(next, JsonOptions),
                    current.Metadata.Revision,
                    cancellationToken).ConfigureAwait(false);
                _log?.Invoke($"fencing token reserved disk={diskId} token={next.FencingToken}");
                // The server time of this write serves as "now" for the caller's expiry
                // comparison.
                return (next.FencingToken, written.ServerModifiedUtc);
            }
            catch (RemoteWriteConflictException)
            {
                _log?.Invoke($"fencing CAS conflict disk={diskId}; retry");
            }
        }
    }

    /// <summary>
    /// Only not-found becomes null; other store errors propagate to the caller.
    /// </summary>
    private async ValueTask<RevisionedChunkObject?> TryReadAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            return await _store.ReadRevisionedAsync(key, cancellationToken).ConfigureAwait(false);
        }
        catch (ChunkNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Expiry is server modification time plus TTL, for example 12:00:00 plus 30 s gives 12:00:30,
    /// independent of ExpiresUtc in the document.
    /// </summary>
    private LeaseHandle ToHandle(RemoteLeaseDocument lease, RevisionedChunkMetadata metadata, RemoteLeaseDocument? replacedLease = null) =>
        new(lease, metadata.Revision, metadata.ServerModifiedUtc, metadata.ServerModifiedUtc + _options.TimeToLive, replacedLease);

    private static RemoteLeaseDocument DeserializeLease(byte[] data)
    {
        var lease = JsonSerializer.Deserialize<RemoteLeaseDocument>(data, JsonOptions) ??
            throw new InvalidDataException("lease.json jest pusty.");
        // Mode must equal "ReadWrite" exactly, by ordinal comparison, and the empty-Guid checks
        // reject documents missing those fields.
        if (lease.FormatVersion != 1 || lease.LeaseId == Guid.Empty || lease.InstallationId == Guid.Empty ||
            lease.InstanceId == Guid.Empty || lease.FencingToken < 1 || lease.Mode != "ReadWrite")
        {
            throw new InvalidDataException("lease.json ma niepoprawny format.");
        }
        return lease;
    }

    private static void ValidateLease(RemoteLeaseDocument lease, Guid diskId)
    {
        if (lease.DiskId != diskId) throw new InvalidDataException("lease.json należy do innego diskId.");
    }

    private static void EnsureSameOwner(RemoteLeaseDocument expected, RemoteLeaseDocument actual)
    {
        // All five identity fields must match; timestamps are ignored, so the owner's own renewals
        // never trip this check.
        if (actual.DiskId != expected.DiskId || actual.LeaseId != expected.LeaseId ||
            actual.InstanceId != expected.InstanceId || actual.InstallationId != expected.InstallationId ||
            actual.FencingToken != expected.FencingToken)
        {
            throw new LeaseOwnershipLostException("Remote lease nie należy już do tej instancji.", null);
        }
    }

    /// <summary>
    /// Takes the first 8 of the 32 hyphen-free hex digits, giving compact log ids.
    /// </summary>
    private static string Short(Guid value) => value.ToString("N")[..8];
}
