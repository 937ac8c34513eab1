/*
 * Runs iSCSI targets for configured disks. StartAsync opens the provider's chunk store and wraps
 * it in integrity checking. For cloud providers it also adds a local write cache guarded by a
 * remote write gate. It then opens block storage over the top layer and starts an iSCSI server on
 * the loopback address. Each started disk is kept in a RunningDisk record keyed by disk id, and
 * most other public methods look that record up and act on its parts. StopAsync undoes a start,
 * and a background monitor, started with the first disk, logs health changes every 10 seconds.
 */
using System.Collections.Concurrent;
using BelviFen.Core;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;
using BelviFen.Target;

namespace BelviFen.Service;

/// <summary>
/// The injected services supply credentials, installation and instance identity, provider switches
/// and the log shared by every disk.
/// </summary>
public sealed class TargetRuntime(ICredentialVault credentials, InstallationIdentityStore installationIdentity, BelviFen.Service.ServiceInstanceIdentity serviceInstance, ProviderAvailabilityOptions providerAvailability, RollingFileLog log) : IDiskTargetRuntime, IAsyncDisposable
{
  /// <summary>
  /// Presence in this map is what counts as "running"; the TryAdd near the end of StartAsync is the
  /// only place an entry is added.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, RunningDisk> _running = new();
  /// <summary>
  /// Used as a set, since the byte value is ignored; GetStatus reports Mounted for ids in it and
  /// Mounting for running ids that are not.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, byte> _mounted = new();
  /// <summary>
  /// Holds the time of each disk's last completed FlushRemoteAsync and is reported as the last sync
  /// time.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastRemoteSync = new();
  /// <summary>
  /// Holds the last health value logged per disk, so the monitor writes a line only when it
  /// changes.
  /// </summary>
  private readonly ConcurrentDictionary<Guid, DiskHealthState> _lastHealth = new();
  /// <summary>
  /// Stops the health monitor, and once cancelled it also marks the runtime as disposed for
  /// DisposeAsync.
  /// </summary>
  private readonly CancellationTokenSource _healthMonitorCancellation = new();
  private Task? _healthMonitor;

  public async Task StartAsync(DiskConfiguration disk, CancellationToken cancellationToken)
  {
    // This is only a fast exit, because two concurrent starts for one id can both pass it; the
    // TryAdd further down decides which one keeps running.
    if (_running.ContainsKey(disk.DiskId))
    {
      return;
    }
    // The local lease is taken before the remote store is opened, and the try just below releases
    // it if opening fails, because the larger cleanup block starts later.
    var localLease = LocalDiskLease.Acquire(serviceInstance.ProgramDataRoot, disk.DiskId);
    IChunkStore remote;
    try
    {
      remote = await OpenRemoteAsync(disk, cancellationToken).ConfigureAwait(false);
    }
    catch
    {
      localLease.Dispose();
      throw;
    }
    // These are declared outside the try so the catch can tear down whichever layers were built
    // before a failure.
    CachedChunkStore? cache = null;
    IChunkStore current = remote;
    IntegrityChunkStore? integrity = null;
    RemoteLeaseCoordinator? lease = null;
    IRemoteWriteGate? writeGate = null;
    try
    {
      // The Dropbox cast is valid because OpenRemoteAsync returns a DropboxChunkStore for this
      // provider.
      if (disk.Provider == StorageProvider.Dropbox)
      {
        var options = new RemoteLeaseOptions
        {
          TimeToLive = TimeSpan.FromSeconds(disk.LeaseTtlSeconds),
          RenewInterval = TimeSpan.FromSeconds(disk.LeaseRenewIntervalSeconds)
        };
        var manager = new DropboxRemoteLeaseManager(
          (DropboxChunkStore)remote,
          options,
          log.Write);
        lease = new RemoteLeaseCoordinator(
          manager,
          options,
          log.Write);
        var installId = await installationIdentity.GetOrCreateAsync(cancellationToken)
          .ConfigureAwait(false);
        // The remote lease must be held before integrity data is opened or the cache can upload
        // anything.
        await lease.AcquireAsync(
          disk.DiskId,
          installId,
          serviceInstance.InstanceId,
          cancellationToken).ConfigureAwait(false);
        // The lease coordinator also serves as the write gate that the cache consults before
        // remote writes.
        writeGate = lease;
        integrity = await IntegrityChunkStore.OpenAsync(
          remote,
          disk.DiskId,
          log.Write,
          cancellationToken).ConfigureAwait(false);
        // Runs an Initialize scan, which turns integrity protection on, only for a brand-new disk
        // with no integrity data yet; an existing disk without protection is left for an explicit
        // scan instead.
        if (disk.NewDiskPendingInitialization
          && integrity.GetIntegrityStatus().Protection == IntegrityProtectionState.NotInitialized)
        {
          await integrity.ScanAsync(IntegrityScanMode.Initialize, null, cancellationToken)
            .ConfigureAwait(false);
        }
        // The layer order is block storage over cache, cache over integrity, and integrity over
        // remote. The lease's previous fencing token is passed in so the cache can recover writes
        // made under it.
        cache = await CachedChunkStore.OpenAsync(
          integrity,
          new CachedChunkStoreOptions
          {
            Path = Path.Combine(disk.CachePath, disk.DiskId.ToString("D")),
            MaxSizeBytes = disk.CacheLimitBytes,
            UploadConcurrency = 4,
            RemoteWriteGate = writeGate,
            RecoverablePreviousFencingToken = lease.RecoverablePreviousFencingToken
          },
          log.Write,
          cancellationToken: cancellationToken).ConfigureAwait(false);
        current = cache;
      }
      else if (disk.Provider is StorageProvider.OneDrive or StorageProvider.GoogleDrive)
      {
        if (disk.Provider == StorageProvider.GoogleDrive
          && !providerAvailability.GoogleDriveDisksEnabled)
        {
          throw new NotSupportedException(
            "Obsługa dysków Google Drive nie jest dołączona do tego wydania BelviFen.");
        }
        // OneDrive and Google Drive have no remote lease; instead the disk's ownership by this
        // installation is verified first, and only then is the gate marked verified.
        var installId = await installationIdentity.GetOrCreateAsync(cancellationToken)
          .ConfigureAwait(false);
        await InstallationBoundOwnership.VerifyAsync(
          remote,
          disk.DiskId,
          installId,
          cancellationToken).ConfigureAwait(false);
        var installationGate = new InstallationBoundWriteGate();
        installationGate.MarkVerified();
        writeGate = installationGate;
        integrity = await IntegrityChunkStore.OpenAsync(
          remote,
          disk.DiskId,
          log.Write,
          cancellationToken).ConfigureAwait(false);
        if (disk.NewDiskPendingInitialization
          && integrity.GetIntegrityStatus().Protection == IntegrityProtectionState.NotInitialized)
        {
          await integrity.ScanAsync(IntegrityScanMode.Initialize, null, cancellationToken)
            .ConfigureAwait(false);
        }
        // Unfenced recovery is allowed here because this path has no lease and so no fencing
        // token.
        cache = await CachedChunkStore.OpenAsync(
          integrity,
          new CachedChunkStoreOptions
          {
            Path = Path.Combine(disk.CachePath, disk.DiskId.ToString("D")),
            MaxSizeBytes = disk.CacheLimitBytes,
            UploadConcurrency = 4,
            RemoteWriteGate = writeGate,
            AllowInstallationBoundUnfencedRecovery = true
          },
          log.Write,
          cancellationToken: cancellationToken).ConfigureAwait(false);
        current = cache;
      }
      else
      {
        // The Local provider gets no cache and no write gate, so block storage sits directly on
        // the integrity layer.
        integrity = await IntegrityChunkStore.OpenAsync(
          remote,
          disk.DiskId,
          log.Write,
          cancellationToken).ConfigureAwait(false);
        if (disk.NewDiskPendingInitialization
          && integrity.GetIntegrityStatus().Protection == IntegrityProtectionState.NotInitialized)
        {
          await integrity.ScanAsync(IntegrityScanMode.Initialize, null, cancellationToken)
            .ConfigureAwait(false);
        }
        current = integrity;
      }
      var storage = await ChunkBlockStorage.OpenAsync(
        current,
        disk.LogicalSize,
        disk.ChunkSize,
        disk.SectorSize,
        expectedDiskId: disk.DiskId,
        cancellationToken: cancellationToken).ConfigureAwait(false);
      // The token is linked to the caller's token, so the server stops if either that token or the
      // stored source is cancelled.
      var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      var targetOptions = new TargetOptions
      {
        ListenAddress = "127.0.0.1",
        Port = disk.TargetPort,
        TargetName = disk.TargetIqn,
        DeviceSerial = disk.DeviceSerial
      };
      // The server loop is started but not awaited; its task is stored so that stopping can wait
      // for it.
      var server = new IscsiTargetServer(targetOptions, storage, log.Write).RunAsync(cts.Token);
      // A failed add means another start for the same id registered first, so this instance's
      // server and resources are shut down.
      if (!_running.TryAdd(disk.DiskId, new RunningDisk(
        storage,
        cache,
        integrity,
        writeGate,
        lease,
        localLease,
        cts,
        server,
        disk)))
      {
        cts.Cancel();
        // The losing server is awaited before its storage goes; its remote lease stops renewing
        // and runs out by its TTL.
        await Task.WhenAny(server).ConfigureAwait(false);
        await storage.DisposeAsync().ConfigureAwait(false);
        if (lease is not null)
        {
          await lease.DisposeAsync().ConfigureAwait(false);
        }
        localLease.Dispose();
        cts.Dispose();
        return;
      }
      EnsureHealthMonitorStarted();
      log.Write($"Disk {disk.DiskId}: target uruchomiony, WAL recovery, lease i integrity zakończone.");
    }
    catch
    {
      // On failure the cache is drained before the lease is released, then the lease is disposed.
      // After that only the outermost layer that was built is disposed: the cache, else the
      // integrity store, else the raw remote store.
      if (cache is not null)
      {
        try
        {
          await cache.PrepareForLeaseReleaseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
          log.Write("cache cleanup after start failure: " + exception.Message);
        }
      }
      if (lease is not null)
      {
        try
        {
          await lease.ReleaseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
          log.Write("lease cleanup after start failure: " + exception.Message);
        }
        await lease.DisposeAsync().ConfigureAwait(false);
      }
      if (cache is not null)
      {
        await cache.DisposeAsync().ConfigureAwait(false);
      }
      else if (integrity is not null)
      {
        await integrity.DisposeAsync().ConfigureAwait(false);
      }
      else
      {
        await remote.DisposeAsync().ConfigureAwait(false);
      }
      // The local lease taken at the start of the method is released last, and the original
      // exception is then rethrown.
      localLease.Dispose();
      throw;
    }
  }

  /// <summary>
  /// This flushes only to local storage and does not wait for remote uploads.
  /// </summary>
  public Task FlushLocalAsync(Guid id, CancellationToken ct) => Get(id).Storage.FlushAsync(ct).AsTask();

  public void MarkMounted(Guid id)
  {
    // The lookup is called only for its exception, so an id that is not running cannot be marked
    // mounted.
    Get(id);
    _mounted[id] = 0;
  }

  public void SuspendWrites(Guid id)
  {
    // This throws for an unknown id, while ResumeWrites silently does nothing for a disk that is
    // no longer running.
    Get(id).Cache?.SuspendWrites();
  }

  public void ResumeWrites(Guid id)
  {
    if (_running.TryGetValue(id, out var running))
    {
      running.Cache?.ResumeWrites();
    }
  }

  /// <summary>
  /// This stops the listener and its sessions but leaves the disk in the map with its storage and
  /// leases open. Unlike StopAsync, a TimeoutException after 10 s is passed to the caller.
  /// </summary>
  public async Task StopServingAsync(Guid id, CancellationToken ct)
  {
    var running = Get(id);
    running.Cancellation.Cancel();
    try
    {
      await running.ServerTask.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (running.Cancellation.IsCancellationRequested)
    {
    }
    log.Write($"Disk {id}: listener iSCSI i aktywne sesje zatrzymane.");
  }

  public async Task FlushRemoteAsync(Guid id, CancellationToken ct)
  {
    // Only ChunkBlockStorage supports a remote flush. The sync time is recorded only when the
    // flush returns without throwing.
    if (Get(id).Storage is ChunkBlockStorage storage)
    {
      await storage.FlushRemoteAsync(ct).ConfigureAwait(false);
      _lastRemoteSync[id] = DateTimeOffset.UtcNow;
    }
  }

  public async Task<IntegrityScanReport> ScanIntegrityAsync(
    Guid id,
    IntegrityScanMode mode,
    Action<IntegrityScanProgress>? progress,
    CancellationToken ct)
  {
    var running = Get(id);
    // For leased disks the lease check is awaited before scanning, so no scan starts unless that
    // check completes.
    if (running.Lease is not null)
    {
      await running.Lease.EnsureRemoteWriteAllowedAsync(ct).ConfigureAwait(false);
    }
    var report = await running.Integrity.ScanAsync(mode, progress, ct).ConfigureAwait(false);
    // Remote uploads held back by the cache are resumed only after a successful scan.
    if (report.Success)
    {
      running.Cache?.ResumeRemoteUploadsAfterIntegrityValidation();
    }
    return report;
  }

  public DiskRuntimeStatus GetStatus(Guid id)
  {
    // An id that is not running yields an Unmounted, Inactive status instead of throwing, so
    // pollers can ask about stopped disks.
    if (!_running.TryGetValue(id, out var running))
    {
      return new DiskRuntimeStatus(
        id,
        DiskMountState.Unmounted,
        CloudState.NotApplicable,
        0,
        0,
        0,
        0,
        0,
        null,
        null,
        OwnershipState.NoLease,
        null,
        null,
        null,
        null, DiskHealthState.Inactive, IntegrityProtectionState.Unknown, 0, 0, 0, 0, null, null, null);
    }
    var mountState = _mounted.ContainsKey(id) ? DiskMountState.Mounted : DiskMountState.Mounting;
    var integrity = running.Integrity.GetIntegrityStatus();
    // This branch covers disks without a cache: there is no cloud state and no ownership, but the
    // configured cache limit is still reported.
    if (running.Cache is null)
    {
      return new DiskRuntimeStatus(
        id,
        mountState,
        CloudState.NotApplicable,
        0,
        0,
        0,
        running.Configuration.CacheLimitBytes,
        0,
        null,
        null,
        OwnershipState.NoLease,
        null,
        null,
        null,
        null,
        integrity.Health,
        integrity.Protection,
        integrity.ChunksAllocated,
        integrity.ChunksVerified,
        integrity.Corrupted,
        integrity.Missing,
        integrity.LastQuickScan,
        integrity.LastFullScan,
        integrity.LastError);
    }
    var cache = running.Cache.GetStatus();
    // Pending counts chunks still waiting for upload, for example 2 dirty plus 1 uploading gives
    // 3.
    var pending = cache.DirtyChunks + cache.UploadingChunks;
    var lease = running.Lease?.GetSnapshot();
    // The lease snapshot is used for Dropbox, the installation gate state for OneDrive and Google
    // Drive, and NoLease otherwise.
    var ownership = lease?.State ?? running.WriteGate?.State ?? OwnershipState.NoLease;
    // The first matching condition wins: corruption or lost ownership, then dirty data while
    // offline, then offline or an uncertain lease, then the integrity result. For example, 3 dirty
    // chunks while offline give RecoveryRequired, not RemoteUnavailable.
    var health = cache.CorruptedChunks > 0
      || integrity.Health == DiskHealthState.Corrupted
      || ownership == OwnershipState.OwnershipLost
      ? DiskHealthState.Corrupted
      : pending > 0 && !cache.RemoteOnline
        ? DiskHealthState.RecoveryRequired
        : !cache.RemoteOnline || ownership == OwnershipState.OwnershipUncertain
          ? DiskHealthState.RemoteUnavailable
          : integrity.Health;
    // The corrupted count adds the integrity layer's count to the cache's count, and the integrity
    // layer's last error takes precedence over the cache's.
    return new DiskRuntimeStatus(
      id,
      mountState,
      cache.RemoteOnline ? CloudState.Online : CloudState.Offline,
      pending,
      cache.DirtyBytes,
      cache.CacheSizeBytes,
      cache.MaxSizeBytes,
      cache.UploadingChunks,
      _lastRemoteSync.TryGetValue(id, out var lastSync) ? lastSync : null,
      lease?.Error,
      ownership,
      lease?.LeaseId,
      lease?.FencingToken,
      lease?.LastRenewUtc,
      lease?.ExpiresUtc,
      health,
      integrity.Protection,
      integrity.ChunksAllocated,
      integrity.ChunksVerified,
      integrity.Corrupted + cache.CorruptedChunks,
      integrity.Missing,
      integrity.LastQuickScan,
      integrity.LastFullScan,
      integrity.LastError ?? cache.LastIntegrityError);
  }

  public async Task StopAsync(Guid id, CancellationToken ct)
  {
    // Mount and health entries are removed before the running check, so stale entries disappear
    // even for a disk that is not running.
    _mounted.TryRemove(id, out _);
    _lastHealth.TryRemove(id, out _);
    // Removing the entry first means that, among concurrent stops for one id, only one goes on to
    // tear the disk down.
    if (!_running.TryRemove(id, out var running))
    {
      return;
    }
    running.Cancellation.Cancel();
    try
    {
      await running.ServerTask.WaitAsync(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (running.Cancellation.IsCancellationRequested)
    {
    }
    catch (TimeoutException)
    {
      // The disk is already out of the map: a server that has not stopped within 10 s does not
      // keep its storage and leases from being released below.
      log.Write($"Disk {id}: serwer iSCSI nie zatrzymał się w ciągu 10 s.");
    }
    // Only Dropbox disks have both a cache and a lease. The lease is released only if draining
    // leaves no dirty chunks; otherwise it is just disposed below.
    if (running.Cache is not null && running.Lease is not null)
    {
      try
      {
        await running.Cache.PrepareForLeaseReleaseAsync(ct).ConfigureAwait(false);
        if (running.Cache.DirtyCount == 0)
        {
          await running.Lease.ReleaseAsync(ct).ConfigureAwait(false);
        }
      }
      catch (Exception exception)
      {
        log.Write($"lease safe shutdown incomplete disk={id}: {exception.GetType().Name}: " + $"{exception.Message}; lease wygaśnie przez TTL");
      }
    }
    // Storage is disposed before the lease, so nothing is still using the gate when the lease goes
    // away.
    await running.Storage.DisposeAsync().ConfigureAwait(false);
    if (running.Lease is not null)
    {
      await running.Lease.DisposeAsync().ConfigureAwait(false);
    }
    running.LocalLease.Dispose();
    running.Cancellation.Dispose();
    log.Write($"Disk {id}: target zatrzymany.");
  }

  public async ValueTask DisposeAsync()
  {
    // Program.cs registers the runtime under two types, so the container disposes it twice.
    if (_healthMonitorCancellation.IsCancellationRequested)
    {
      return;
    }
    // The keys are copied first because StopAsync removes entries while this loop runs.
    foreach (var id in _running.Keys.ToArray())
    {
      await StopAsync(id, CancellationToken.None).ConfigureAwait(false);
    }
    // The monitor is cancelled only after every disk has stopped, and the cancellation also makes
    // later DisposeAsync calls return early.
    _healthMonitorCancellation.Cancel();
    if (_healthMonitor is not null)
    {
      try
      {
        // Cancelling the timer wait ends the monitor with an OperationCanceledException, which is
        // expected here.
        await _healthMonitor.ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
      }
    }
    _healthMonitorCancellation.Dispose();
  }

  private void EnsureHealthMonitorStarted()
  {
    // The monitor is started by the first successful start, and later starts reuse the same task.
    _healthMonitor ??= Task.Run(() => HealthMonitorAsync(_healthMonitorCancellation.Token));
  }

  private async Task HealthMonitorAsync(CancellationToken cancellationToken)
  {
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
    // The first check runs only after the first 10-second tick, and the loop ends when the timer
    // wait is cancelled.
    while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
    {
      // Keys can be added or removed during the loop, and enumerating a ConcurrentDictionary
      // allows that.
      foreach (var id in _running.Keys)
      {
        var status = GetStatus(id);
        // A line is logged the first time a disk is seen and whenever its health differs from the
        // last logged value.
        if (!_lastHealth.TryGetValue(id, out var previous) || previous != status.Health)
        {
          _lastHealth[id] = status.Health;
          log.Write(
            $"Disk health disk={id} state={status.Health} integrity={status.IntegrityProtection} " +
            $"dirty={status.DirtyChunks} corrupted={status.CorruptedChunks} " +
            $"missing={status.MissingChunks} remote={status.Cloud}");
        }
      }
    }
  }

  private RunningDisk Get(Guid id) => _running.TryGetValue(id, out var value)
    ? value
    : throw new InvalidOperationException($"Dysk {id} nie jest uruchomiony.");

  /// <summary>
  /// Local needs no credential. Each cloud provider requires a CredentialId and throws
  /// InvalidDataException without one. OneDrive also gets a callback that stores an updated
  /// credential back under the same id. Google Drive matches only when enabled, and otherwise falls
  /// to the NotSupportedException arm.
  /// </summary>
  private async ValueTask<IChunkStore> OpenRemoteAsync(DiskConfiguration disk, CancellationToken ct)
  {
    return disk.Provider switch
    {
      StorageProvider.Local => new LocalChunkStore(disk.RemotePath),
      StorageProvider.Dropbox => new DropboxChunkStore(
          DropboxStoredCredential.Parse(await credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("Dropbox nie jest połączony."), ct).ConfigureAwait(false)),
          disk.RemotePath,
          log.Write),
      StorageProvider.OneDrive => new OneDriveVersionedObjectStore(
          OneDriveStoredCredential.Parse(await credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("OneDrive nie jest połączony."), ct).ConfigureAwait(false)),
          disk.RemotePath,
          log.Write,
          persistCredential: (credential, token) =>
            new ValueTask(credentials.StoreAsync(
              disk.CredentialId,
              credential.Serialize(),
              token))),
      StorageProvider.GoogleDrive when providerAvailability.GoogleDriveDisksEnabled => new GoogleDriveObjectStore(
          GoogleDriveStoredCredential.Parse(await credentials.RetrieveAsync(disk.CredentialId ?? throw new InvalidDataException("Google Drive nie jest połączony."), ct).ConfigureAwait(false)),
          disk.RemotePath,
          log.Write),
      _ => throw new NotSupportedException($"Provider {disk.Provider} nie jest dostępny.")
    };
  }

  /// <summary>
  /// This bundles everything StopAsync must release for one disk, along with the configuration that
  /// GetStatus reads.
  /// </summary>
  private sealed record RunningDisk(
    IBlockStorage Storage,
    CachedChunkStore? Cache,
    IntegrityChunkStore Integrity,
    IRemoteWriteGate? WriteGate,
    RemoteLeaseCoordinator? Lease,
    LocalDiskLease LocalLease,
    CancellationTokenSource Cancellation,
    Task ServerTask,
    DiskConfiguration Configuration);
}
