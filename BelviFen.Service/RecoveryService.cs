/*
 * Runs integrity scans, repair analysis and repair execution, and VHDX export for one configured
 * disk, opening a short-lived recovery session for each call. Every public method goes through
 * OpenAsync. It takes a local disk lease, opens the provider's chunk store and wraps it in an
 * integrity store that must report active protection. It then picks a write gate by provider type
 * and can also open the local cache; disposing the session releases all of these again. Repair
 * takes two steps: AnalyzeRepairAsync keeps the plan in an in-memory dictionary keyed by plan id,
 * and ExecuteRepairAsync must later be called with that id and the same disk.
 */
using System.Collections.Concurrent;
using BelviFen.Recovery;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

/// <summary>
/// Plans exist only in this instance's dictionary, so the same instance must serve both repair
/// steps.
/// </summary>
public sealed class RecoveryService(
    ICredentialVault credentials,
    InstallationIdentityStore installationIdentity,
    ServiceInstanceIdentity serviceInstance,
    ProviderAvailabilityOptions providerAvailability,
    RollingFileLog log)
{
    private readonly ICredentialVault _credentials = credentials;
    private readonly InstallationIdentityStore _installationIdentity = installationIdentity;
    private readonly ServiceInstanceIdentity _serviceInstance = serviceInstance;
    private readonly ProviderAvailabilityOptions _providerAvailability = providerAvailability;
    private readonly RollingFileLog _log = log;
    /// <summary>
    /// Analysis writes to it, execution reads and removes from it, and the concurrent dictionary
    /// lets overlapping calls touch it without extra locking.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RepairPlan> _plans = new();

    public async Task<IntegrityScanReport> ScanAsync(DiskConfiguration disk, IntegrityScanMode mode, Action<IntegrityScanProgress>? progress, CancellationToken ct)
    {
        // The session opens without the cache, so the scan reads through the integrity store over
        // the remote store; disposing the session on return releases the leases.
        await using var session = await OpenAsync(disk, false, ct).ConfigureAwait(false);
        return await session.Integrity.ScanAsync(mode, progress, ct).ConfigureAwait(false);
    }

    public async Task<RepairPlan> AnalyzeRepairAsync(DiskConfiguration disk, CancellationToken ct)
    {
        // Incomplete repair transactions recorded under the Recovery folder for this disk are only
        // logged here; the fresh analysis below decides which chunks still need work.
        foreach (var incomplete in await RepairExecutor.FindIncompleteTransactionsAsync(Path.Combine(_serviceInstance.ProgramDataRoot, "Recovery"), disk.DiskId, ct).ConfigureAwait(false))
            _log.Write($"repair recovery detected disk={disk.DiskId} plan={incomplete.PlanId} " +
                $"state={incomplete.State}; ponowna analiza rozstrzygnie wykonane i niewykonane chunki");

        await using var session = await OpenAsync(disk, true, ct).ConfigureAwait(false);
        // The planner gets both the integrity store and the cache; Remote is passed as a revision
        // source only when the provider implements IProviderRevisionSource, otherwise null.
        var plan = await new RecoveryPlanner(session.Integrity, session.Cache, session.Remote as IProviderRevisionSource)
            .AnalyzeRepairAsync(disk.DiskId, ct).ConfigureAwait(false);
        // The indexer overwrites any stored plan with the same id instead of failing.
        _plans[plan.PlanId] = plan;
        _log.Write($"repair analyze disk={disk.DiskId} plan={plan.PlanId} repairable={plan.RepairableCount} " +
            $"unrecoverable={plan.UnrecoverableCount}");
        return plan;
    }

    public async Task<RepairExecutionReport> ExecuteRepairAsync(DiskConfiguration disk, Guid planId,
        Action<int, int, string>? progress, CancellationToken ct)
    {
        // The disk check stops a plan analysed for one disk from running against another; a
        // missing id also covers plans from an earlier process, since the dictionary is not
        // persisted.
        if (!_plans.TryGetValue(planId, out var plan) || plan.DiskId != disk.DiskId)
            throw new KeyNotFoundException("Plan naprawy wygasł lub dotyczy innego dysku. Wykonaj analizę ponownie.");
        await using var session = await OpenAsync(disk, true, ct).ConfigureAwait(false);
        // The executor journals into the same Recovery folder that AnalyzeRepairAsync searches for
        // incomplete transactions, and it writes through the session's write gate.
        var executor = new RepairExecutor(session.Integrity, session.WriteGate, Path.Combine(_serviceInstance.ProgramDataRoot, "Recovery"), disk.DiskId,
            session.Cache, session.Remote as IProviderRevisionSource, _log.Write);
        var result = await executor.ExecuteRepairAsync(plan, progress, ct).ConfigureAwait(false);
        // A full scan after repair decides success. If it still finds problems, the exception
        // propagates and the plan stays stored, so the same plan id can be executed again.
        var recheck = await session.Integrity.ScanAsync(IntegrityScanMode.Full, cancellationToken: ct).ConfigureAwait(false);
        if (!recheck.Success) throw new InvalidDataException("Końcowy pełny scan nadal wykazuje problemy. Stan Healthy nie został ustawiony.");
        // The plan is removed only after a clean rescan.
        _plans.TryRemove(planId, out _);
        return result;
    }

    public async Task<VhdxExportReport> ExportAsync(DiskConfiguration disk, string destination, bool verify, Action<VhdxExportProgress>? progress, CancellationToken ct)
    {
        // Uses the same layout that OpenAsync gives the cache: CachePath joined with the disk id
        // in hyphenated "D" format.
        var cacheRoot = Path.Combine(disk.CachePath, disk.DiskId.ToString("D"));
        // The cache is inspected offline before any session opens, and any non-zero count blocks
        // export; for example, 0 dirty, 0 corrupted and 1 WAL file still throws.
        var offline = await CachedChunkStore.InspectOfflineAsync(cacheRoot, ct).ConfigureAwait(false);
        if (offline.DirtyChunks > 0 || offline.CorruptedChunks > 0 || offline.WalFiles > 0)
            throw new InvalidOperationException("Eksport zablokowany: lokalny cache zawiera dirty/corrupted dane lub WAL " +
                $"({offline.DirtyChunks} chunks, {offline.CorruptedChunks} corrupted, {offline.WalFiles} WAL). " +
                "Najpierw podłącz dysk i zakończ synchronizację.");
        // This session is opened without the cache, so export reads only through the integrity
        // store, and a failing full scan stops it before the exporter runs.
        await using var session = await OpenAsync(disk, false, ct).ConfigureAwait(false);
        if (!(await session.Integrity.ScanAsync(IntegrityScanMode.Full, cancellationToken: ct).ConfigureAwait(false)).Success)
            throw new InvalidOperationException("Eksport zablokowany: pełny preflight wykrył nierozwiązane problemy integralności.");
        var exporter = new WindowsVhdxExporter();
        var options = new VhdxExportOptions(disk.DiskId, disk.DisplayName, destination, disk.LogicalSize, disk.ChunkSize, disk.SectorSize, verify);
        return await exporter.ExportAsync(options, session.Integrity, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Bundles the stores opened for one call and owns their teardown; disposal goes through the
    /// outermost store that was opened, never through Remote directly.
    /// </summary>
    private sealed class RecoverySession(
        IChunkStore remote,
        IntegrityChunkStore integrity,
        CachedChunkStore? cache,
        RemoteLeaseCoordinator? lease,
        IRemoteWriteGate writeGate,
        LocalDiskLease localLease,
        RollingFileLog log) : IAsyncDisposable
    {
        public IChunkStore Remote { get; } = remote;
        public IntegrityChunkStore Integrity { get; } = integrity;
        public CachedChunkStore? Cache { get; } = cache;
        public IRemoteWriteGate WriteGate { get; } = writeGate;

        public async ValueTask DisposeAsync()
        {
            // Release errors are logged and swallowed so the coordinator, stores and local lease
            // are still disposed. CancellationToken.None means a cancelled call token cannot cut
            // the release short.
            if (lease is not null)
            {
                try { await lease.ReleaseAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex) { log.Write("recovery lease release incomplete: " + ex.Message); }
                await lease.DisposeAsync().ConfigureAwait(false);
            }
            // Only the outermost store is disposed: the cache when present, otherwise the
            // integrity store.
            if (Cache is not null) await Cache.DisposeAsync().ConfigureAwait(false);
            else await Integrity.DisposeAsync().ConfigureAwait(false);
            // The local lease is released last, after the leases and stores above have been torn
            // down.
            localLease.Dispose();
        }
    }

    /// <summary>
    /// Write gate for providers without a remote ownership check, such as the local store: it
    /// always reports Owned with fencing token 0 and allows every write.
    /// </summary>
    private sealed class LocalWriteGate : IRemoteWriteGate
    {
        public static readonly LocalWriteGate Instance = new();
        public OwnershipState State => OwnershipState.Owned;
        public long? FencingToken => 0;
        public void EnsureLocalWriteAllowed() { }
        public ValueTask EnsureRemoteWriteAllowedAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    private async ValueTask<RecoverySession> OpenAsync(DiskConfiguration disk, bool includeCache, CancellationToken ct)
    {
        // Taken before any remote work and released on every exit, either in the catch block below
        // or by the session's DisposeAsync.
        var localLease = LocalDiskLease.Acquire(_serviceInstance.ProgramDataRoot, disk.DiskId);
        IChunkStore? remote = null;
        RemoteLeaseCoordinator? lease = null;
        IntegrityChunkStore? integrity = null;
        CachedChunkStore? cache = null;
        try
        {
            remote = await OpenRemoteAsync(disk, ct).ConfigureAwait(false);
            integrity = await IntegrityChunkStore.OpenAsync(remote, disk.DiskId, _log.Write, ct).ConfigureAwait(false);
            // Scan, repair and export all read through this store, so a store whose protection is
            // not Active is refused here.
            if (integrity.GetIntegrityStatus().Protection != IntegrityProtectionState.Active)
                throw new InvalidOperationException("Recovery Center wymaga zainicjalizowanej ochrony integralności POC-08.");
            IRemoteWriteGate writeGate = LocalWriteGate.Instance;
            var installationBoundUnfencedRecovery = false;
            // Dropbox gets a renewable remote lease with fencing. OneDrive and Google Drive verify
            // installation-bound ownership once and use an unfenced gate. Any other provider keeps
            // LocalWriteGate.
            if (remote is DropboxChunkStore dropbox)
            {
                var leaseOptions = new RemoteLeaseOptions { TimeToLive = TimeSpan.FromSeconds(disk.LeaseTtlSeconds), RenewInterval = TimeSpan.FromSeconds(disk.LeaseRenewIntervalSeconds) };
                lease = new RemoteLeaseCoordinator(new DropboxRemoteLeaseManager(dropbox, leaseOptions, _log.Write), leaseOptions, _log.Write);
                var installationId = await _installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false);
                // The lease is acquired with both the installation id and the service instance id;
                // once it is held, the coordinator itself becomes the write gate.
                await lease.AcquireAsync(disk.DiskId, installationId, _serviceInstance.InstanceId, ct).ConfigureAwait(false);
                writeGate = lease;
            }
            else if (remote is OneDriveVersionedObjectStore || remote is GoogleDriveObjectStore)
            {
                var installationId = await _installationIdentity.GetOrCreateAsync(ct).ConfigureAwait(false);
                await InstallationBoundOwnership.VerifyAsync(remote, disk.DiskId, installationId, ct).ConfigureAwait(false);
                var installationGate = new InstallationBoundWriteGate();
                installationGate.MarkVerified();
                writeGate = installationGate;
                // This flag is passed to the cache below so that it accepts recovery without a
                // fencing token for these two providers.
                installationBoundUnfencedRecovery = true;
            }
            if (includeCache)
            {
                // The background uploader is off and upload concurrency is 1.
                // RecoverablePreviousFencingToken is non-null only on the Dropbox path, where a
                // lease coordinator exists.
                cache = await CachedChunkStore.OpenAsync(integrity, new CachedChunkStoreOptions
                {
                    Path = Path.Combine(disk.CachePath, disk.DiskId.ToString("D")),
                    MaxSizeBytes = disk.CacheLimitBytes,
                    UploadConcurrency = 1,
                    StartBackgroundUploader = false,
                    RemoteWriteGate = writeGate,
                    RecoverablePreviousFencingToken = lease?.RecoverablePreviousFencingToken,
                    AllowInstallationBoundUnfencedRecovery = installationBoundUnfencedRecovery
                }, _log.Write, null, ct).ConfigureAwait(false);
            }
            return new RecoverySession(remote, integrity, cache, lease, writeGate, localLease, _log);
        }
        catch (Exception)
        {
            // Cleanup matches DisposeAsync and disposes only the outermost store opened. For
            // example, if the protection check throws, cache is null and the integrity store is
            // disposed; Remote is disposed directly only when the integrity store never opened.
            if (lease is not null)
            {
                try { await lease.ReleaseAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception cleanupEx) { _log.Write("recovery lease cleanup incomplete: " + cleanupEx.Message); }
                await lease.DisposeAsync().ConfigureAwait(false);
            }
            if (cache is not null) await cache.DisposeAsync().ConfigureAwait(false);
            else if (integrity is not null) await integrity.DisposeAsync().ConfigureAwait(false);
            else if (remote is not null) await remote.DisposeAsync().ConfigureAwait(false);
            localLease.Dispose();
            // A bare throw rethrows the original exception with its stack trace after cleanup.
            throw;
        }
    }

    /// <summary>
    /// Cloud providers need a CredentialId and throw InvalidDataException when it is null. Google
    /// Drive matches only when it is enabled in ProviderAvailabilityOptions and otherwise falls
    /// through to NotSupportedException. The OneDrive callback stores refreshed credentials back
    /// into the vault under the same id.
    /// </summary>
    private async ValueTask<IChunkStore> OpenRemoteAsync(DiskConfiguration disk, CancellationToken ct) => disk.Provider switch
    {
        StorageProvider.Local => new LocalChunkStore(disk.RemotePath),
        StorageProvider.Dropbox => new DropboxChunkStore(DropboxStoredCredential.Parse(await _credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("Dropbox nie jest połączony."), ct).ConfigureAwait(false)),
            disk.RemotePath, _log.Write, 3, null),
        StorageProvider.OneDrive => new OneDriveVersionedObjectStore(OneDriveStoredCredential.Parse(await _credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("OneDrive nie jest połączony."), ct).ConfigureAwait(false)),
            disk.RemotePath, _log.Write, null, (updated, token) => new ValueTask(_credentials.StoreAsync(disk.CredentialId!, updated.Serialize(), token))),
        StorageProvider.GoogleDrive when _providerAvailability.GoogleDriveDisksEnabled => new GoogleDriveObjectStore(GoogleDriveStoredCredential.Parse(await _credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("Google Drive nie jest połączony."), ct).ConfigureAwait(false)),
            disk.RemotePath, _log.Write),
        _ => throw new NotSupportedException($"Provider {disk.Provider} nie jest dostępny.")
    };
}
