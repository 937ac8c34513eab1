/*
 * Gates writes on a remote lease: it acquires the lease through the manager, renews it from a
 * background loop every RenewInterval, and offers checks that callers run before writing locally
 * or remotely. Every transition goes through SetState, which records the latest error and logs it.
 * Writes pass or fail on the volatile state and the monotonic timestamp of the last confirmed
 * acquire or renew. Acquire and release are serialized by a one-slot semaphore, while the renew
 * loop runs outside it on its own cancellation source. Release and dispose stop the renewer before
 * anything else.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelviFen.Leasing
{
    public sealed class RemoteLeaseOptions
    {
        /// <summary>
        /// With the defaults, a lease lives 60 s and is renewed every 20 s, so about three renew
        /// attempts fall inside one TTL.
        /// </summary>
        public TimeSpan TimeToLive { get; init; } = TimeSpan.FromSeconds(60);
        public TimeSpan RenewInterval { get; init; } = TimeSpan.FromSeconds(20);
        public void Validate()
        {
            if (TimeToLive <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(TimeToLive));
            // The interval must be strictly shorter than the TTL: 60 s with 60 s is rejected,
            // because no renew could land before expiry.
            if (RenewInterval <= TimeSpan.Zero || RenewInterval >= TimeToLive)
                throw new ArgumentOutOfRangeException(nameof(RenewInterval), "RenewInterval musi być dodatni i krótszy od TTL.");
        }
    }

    /// <summary>
    /// Koordynuje należącą do URZĄDZENIA aktywność remote lease i mapuje ją na lokalny write gate bloków.
    /// </summary>
    public sealed class RemoteLeaseCoordinator : IRemoteWriteGate, IAsyncDisposable
    {
        private readonly IRemoteLeaseManager _manager;
        private readonly RemoteLeaseOptions _options;
        private readonly Action<string> _log;
        private readonly TimeProvider _time;
        /// <summary>
        /// Not readonly: once a release has cancelled it, the next acquire replaces it.
        /// </summary>
        private CancellationTokenSource _stop = new();
        private readonly SemaphoreSlim _gate = new(1, 1);
        private LeaseHandle _owned;
        private Task _renewer;
        /// <summary>
        /// A TimeProvider timestamp, not wall-clock time, so TTL checks measure elapsed local time
        /// since the last confirmation and ignore clock changes.
        /// </summary>
        private long _lastConfirmedTimestamp;
        private volatile OwnershipState _state;
        private string _error;

        public RemoteLeaseCoordinator(IRemoteLeaseManager manager, RemoteLeaseOptions options, Action<string> log = null, TimeProvider timeProvider = null)
        {
            _manager = manager; _options = options; _options.Validate(); _log = log;
            _time = timeProvider ?? TimeProvider.System;
        }
        public OwnershipState State => _state;
        public long? FencingToken => _owned?.Lease.FencingToken;
        /// <summary>
        /// Yields the replaced lease's token only when that lease belonged to the same
        /// installation; a lease taken over from another installation gives null.
        /// </summary>
        public long? RecoverablePreviousFencingToken
            => _owned?.ReplacedLease is { } old && old.InstallationId == _owned.Lease.InstallationId
                ? old.FencingToken
                : null;

        public async ValueTask AcquireAsync(Guid diskId, Guid installationId, Guid instanceId, CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Acquisition is allowed only from NoLease, so a second acquire without a release
                // throws.
                if (_state != OwnershipState.NoLease) throw new InvalidOperationException("Lease coordinator jest już używany.");
                SetState(OwnershipState.Acquiring);
                try
                {
                    _owned = await _manager.AcquireAsync(diskId, installationId, instanceId, cancellationToken).ConfigureAwait(false);
                    // The TTL window starts when the reply is received locally, not at the
                    // server's modification time.
                    _lastConfirmedTimestamp = _time.GetTimestamp();
                    SetState(OwnershipState.Owned);
                    // A release cancelled the previous renewer's source; this acquisition gets a
                    // new one.
                    if (_stop.IsCancellationRequested) { _stop.Dispose(); _stop = new(); }
                    // The loop captures the current token once, so a later cancel of this source
                    // is what ends it.
                    _renewer = Task.Run(() => RenewLoopAsync(_stop.Token));
                }
                catch
                {
                    // Resetting to NoLease on any failure lets the caller retry the acquire.
                    SetState(OwnershipState.NoLease);
                    throw;
                }
            }
            finally { _gate.Release(); }
        }

        public void EnsureLocalWriteAllowed()
        {
            switch (_state)
            {
                case OwnershipState.Owned:
                case OwnershipState.Renewing:
                case OwnershipState.OwnershipUncertain:
                    // Synchronous and network-free: Owned, Renewing and OwnershipUncertain pass
                    // only while under one TTL has elapsed since the last confirmation. With a 60
                    // s TTL, 59 s passes and 60 s latches OwnershipLost. All other states fall
                    // through to the throw.
                    if (_time.GetElapsedTime(_lastConfirmedTimestamp, _time.GetTimestamp()) < _options.TimeToLive) return;
                    SetState(OwnershipState.OwnershipLost, "Upłynął TTL od ostatniego potwierdzonego renew.");
                    break;
            }
            throw new LeaseOwnershipLostException("Brak ważnego wyłącznego prawa zapisu; lokalny WRITE został zatrzymany.");
        }

        /// <summary>
        /// Twardsza walidacja dla operacji, które mogą zostać opóźnione przed REST PUT
        /// już po wykonaniu lokalnego zapisu.
        /// </summary>
        public async ValueTask EnsureRemoteWriteAllowedAsync(CancellationToken cancellationToken = default)
        {
            // Stricter than the local check: Renewing and OwnershipUncertain are refused here.
            if (_state != OwnershipState.Owned)
                throw new LeaseOwnershipLostException("Remote PUT wymaga potwierdzonego stanu Owned.");
            if (_time.GetElapsedTime(_lastConfirmedTimestamp, _time.GetTimestamp()) >= _options.TimeToLive)
            {
                SetState(OwnershipState.OwnershipLost, "Upłynął TTL od ostatniego potwierdzonego renew.");
                throw new LeaseOwnershipLostException("Lease wygasł; remote PUT został zatrzymany.");
            }

            // After the local TTL check, the server's current lease must match on lease id,
            // instance id and fencing token; a missing lease or any mismatch latches
            // OwnershipLost.
            var authoritative = await _manager.GetStateAsync(cancellationToken).ConfigureAwait(false);
            var mine = _owned?.Lease;
            if (authoritative is null || mine is null ||
                authoritative.Lease.LeaseId != mine.LeaseId ||
                authoritative.Lease.InstanceId != mine.InstanceId ||
                authoritative.Lease.FencingToken != mine.FencingToken)
            {
                SetState(OwnershipState.OwnershipLost, "Walidacja remote lease przed PUT wykryła innego właściciela.");
                throw new LeaseOwnershipLostException("Remote lease nie należy już do tej instancji.");
            }
        }

        /// <summary>
        /// ExpiresUtc is the server's authoritative expiry, and LastRenewUtc comes from the lease
        /// document's own renewal time.
        /// </summary>
        public LeaseSnapshot GetSnapshot()
            => new(_state, _owned?.Lease.LeaseId, _owned?.Lease.InstallationId, _owned?.Lease.InstanceId,
                _owned?.Lease.FencingToken, _owned?.Lease.RenewedUtc, _owned?.AuthoritativeExpiresUtc, _error);

        public async ValueTask ReleaseAsync(CancellationToken cancellationToken = default)
        {
            // The renewer is stopped before the gate is taken, so no renew can overlap the release
            // call.
            await StopRenewerAsync().ConfigureAwait(false);
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Without a held lease, release only resets the state.
                if (_owned is null) { SetState(OwnershipState.NoLease); return; }
                // After a loss, release throws and leaves both the state and the handle as they
                // are.
                if (_state == OwnershipState.OwnershipLost)
                    throw new LeaseOwnershipLostException("Nie wolno zwolnić lease po utracie ownership.");
                SetState(OwnershipState.Releasing);
                await _manager.ReleaseAsync(_owned, cancellationToken).ConfigureAwait(false);
                _owned = null;
                SetState(OwnershipState.NoLease);
            }
            finally { _gate.Release(); }
        }

        private async Task RenewLoopAsync(CancellationToken cancellationToken)
        {
            // Ticks run on the injected TimeProvider, so a substituted provider drives the renew
            // schedule.
            using var timer = new PeriodicTimer(_options.RenewInterval, _time);
            try
            {
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Release or loss ends the loop; after a release the next acquire starts a new
                    // one.
                    if (_owned is null || _state is OwnershipState.Releasing or OwnershipState.OwnershipLost) return;
                    SetState(OwnershipState.Renewing);
                    try
                    {
                        // Each renewed handle replaces the previous one and is the one passed to
                        // the next renew.
                        _owned = await _manager.RenewAsync(_owned, cancellationToken).ConfigureAwait(false);
                        _lastConfirmedTimestamp = _time.GetTimestamp();
                        SetState(OwnershipState.Owned);
                    }
                    catch (LeaseOwnershipLostException e)
                    {
                        // An explicit loss from the manager is final and ends the loop.
                        SetState(OwnershipState.OwnershipLost, e.Message);
                        return;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
                    catch (Exception e)
                    {
                        // Other failures only mark ownership uncertain, and the next tick retries.
                        // With TTL 60 and interval 20, a confirmation at 0 followed by failures at
                        // 20 and 40 stays uncertain; a failure around 60 latches OwnershipLost.
                        SetState(OwnershipState.OwnershipUncertain, e.Message);
                        _log?.Invoke("lease renew failure error=" + e.GetType().Name + ": " + e.Message);
                        if (_time.GetElapsedTime(_lastConfirmedTimestamp, _time.GetTimestamp()) >= _options.TimeToLive)
                        {
                            SetState(OwnershipState.OwnershipLost, "TTL wygasł bez potwierdzonego renew.");
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        }

        private void SetState(OwnershipState state, string error = null)
        {
            // A transition without an error clears the previous error.
            _state = state; _error = error;
            _log?.Invoke("lease state=" + state + (error is null ? "" : " error=" + error));
        }
        private async ValueTask StopRenewerAsync()
        {
            // After a release the next acquire starts a renewer with a new source; after dispose
            // none is started.
            _stop.Cancel();
            if (_renewer is not null)
            {
                // Cancellation raised by the renewer is swallowed; other exceptions from it
                // propagate to the caller.
                try { await _renewer.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
        }
        public async ValueTask DisposeAsync()
        {
            // Dispose stops the renewer but never calls the manager's release, so a held remote
            // lease is not released here.
            await StopRenewerAsync().ConfigureAwait(false);
            _gate.Dispose(); _stop.Dispose();
        }
    }
}
