using System.Collections.Concurrent;
using BelviFen.Management;

namespace BelviFen.Service;

/// <summary>
/// Mounts a configured disk (target runtime, then the Windows initiator and disk management) and
/// unmounts it again, flushing its data first. Progress messages are the stage labels of the
/// mount and unmount operations.
/// </summary>
public sealed class DiskLifecycleCoordinator(
    IDiskConfigurationStore configurations,
    IDiskTargetRuntime runtime,
    IWindowsDiskManager disks,
    DiskLifecycleOptions options,
    RollingFileLog log)
{
    private const string TargetAddress = "127.0.0.1";
    private static readonly TimeSpan DiskArrivalTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Disks created by a workflow of this process; only these may be initialized and formatted.
    /// Kept in memory, so a restart needs ResumeNewDiskSetup to authorize again.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _newDisks = new();

    public void AuthorizeNewDiskCreatedByCurrentWorkflow(Guid diskId) => _newDisks[diskId] = 0;

    public async Task MountAsync(Guid diskId, CancellationToken ct, Action<string>? progress = null)
    {
        var disk = await LoadAsync(diskId, ct).ConfigureAwait(false);
        // Formatting erases the disk, so a pending new disk mounts only for the workflow that created it.
        if (disk.NewDiskPendingInitialization && !_newDisks.ContainsKey(diskId))
            throw new InvalidOperationException("Nowy dysk oczekuje na jednorazową inicjalizację. Wznów konfigurację nowego dysku przed podłączeniem.");
        Report(progress, diskId, "Sprawdzanie usługi Microsoft iSCSI");
        await disks.EnsureIscsiServiceAsync(ct).ConfigureAwait(false);
        Report(progress, diskId, "Otwieranie storage i sprawdzanie cache/WAL");
        // A disk already running is left running if this mount fails.
        var started = runtime.GetStatus(diskId).MountState == DiskMountState.Unmounted;
        await runtime.StartAsync(disk, ct).ConfigureAwait(false);
        try
        {
            Report(progress, diskId, "Uruchamianie targetu iSCSI");
            await disks.EnsurePortalAsync(TargetAddress, disk.TargetPort, ct).ConfigureAwait(false);
            Report(progress, diskId, "Łączenie Microsoft iSCSI Initiator");
            await disks.ConnectTargetAsync(disk.TargetIqn, TargetAddress, disk.TargetPort, ct).ConfigureAwait(false);
            Report(progress, diskId, "Oczekiwanie na dysk Windows");
            var identity = await disks.WaitForDiskAsync(disk, DiskArrivalTimeout, ct).ConfigureAwait(false);
            if (disk.NewDiskPendingInitialization)
            {
                Report(progress, diskId, "Inicjalizacja i formatowanie nowego dysku");
                await disks.InitializeAndFormatAsync(identity, disk.PreferredDriveLetter,
                    new DiskInitializationAuthorization(diskId, true), ct).ConfigureAwait(false);
                var all = (await configurations.LoadAsync(ct).ConfigureAwait(false)).ToList();
                var index = all.FindIndex(item => item.DiskId == diskId);
                if (index >= 0)
                {
                    all[index] = all[index] with { NewDiskPendingInitialization = false };
                    await configurations.SaveAsync(all, ct).ConfigureAwait(false);
                }
                _newDisks.TryRemove(diskId, out _);
            }
            else
            {
                Report(progress, diskId, "Przypisywanie litery dysku");
                await disks.AssignDriveLetterAsync(identity, disk.PreferredDriveLetter, ct).ConfigureAwait(false);
            }
            runtime.MarkMounted(diskId);
            Report(progress, diskId, "Dysk został podłączony");
        }
        catch (Exception exception)
        {
            // Undo with CancellationToken.None, so a cancelled mount still undoes what it started.
            log.Write($"Disk {diskId}: mount failed, undoing: {exception.Message}");
            try { await disks.DisconnectTargetAsync(disk.TargetIqn, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception undo) { log.Write($"Disk {diskId}: disconnect after failed mount: {undo.Message}"); }
            if (started)
            {
                try { await runtime.StopAsync(diskId, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception undo) { log.Write($"Disk {diskId}: stop after failed mount: {undo.Message}"); }
            }
            throw;
        }
    }

    /// <summary>
    /// Returns Disconnected=false, with writes resumed and the disk still mounted, while dirty data
    /// remains after the flush, unless disconnectAnyway is set.
    /// </summary>
    public async Task<DisconnectResult> UnmountAsync(Guid diskId, bool disconnectAnyway, CancellationToken ct, Action<string>? progress)
    {
        var disk = await LoadAsync(diskId, ct).ConfigureAwait(false);
        Report(progress, diskId, "Przygotowanie Windows do odłączenia");
        await disks.PrepareForDisconnectAsync(disk, ct).ConfigureAwait(false);
        DiskRuntimeStatus status;
        try
        {
            runtime.SuspendWrites(diskId);
            Report(progress, diskId, "Zapisywanie lokalnego cache");
            await runtime.FlushLocalAsync(diskId, ct).ConfigureAwait(false);
            Report(progress, diskId, "Synchronizacja z chmurą");
            await FlushRemoteAsync(diskId, progress, ct).ConfigureAwait(false);
            status = runtime.GetStatus(diskId);
            if (status.DirtyChunks > 0 && !disconnectAnyway)
            {
                await RestoreAsync(disk).ConfigureAwait(false);
                return new DisconnectResult(false, status.DirtyChunks, status.DirtyBytes,
                    $"Synchronizacja z chmurą nie została zakończona. {status.DirtyChunks} dirty chunks pozostaje w lokalnym cache.");
            }
            Report(progress, diskId, "Rozłączanie sesji iSCSI");
            await disks.DisconnectTargetAsync(disk.TargetIqn, ct).ConfigureAwait(false);
        }
        catch
        {
            await RestoreAsync(disk).ConfigureAwait(false);
            throw;
        }
        Report(progress, diskId, "Zatrzymywanie targetu iSCSI");
        await runtime.StopServingAsync(diskId, ct).ConfigureAwait(false);
        await runtime.StopAsync(diskId, ct).ConfigureAwait(false);
        Report(progress, diskId, "Dysk został odłączony");
        return new DisconnectResult(true, status.DirtyChunks, status.DirtyBytes,
            status.DirtyChunks > 0 ? $"Dysk odłączono mimo niezakończonej synchronizacji; {status.DirtyChunks} dirty chunks pozostaje w lokalnym cache." : null);
    }

    /// <summary>
    /// Flushes to the remote store for at most RemoteFlushMaximumDuration, and gives up earlier when
    /// the dirty count has not dropped for RemoteFlushStallTimeout. A flush that fails or is cut
    /// short only leaves dirty data, which the caller then reports.
    /// </summary>
    private async Task FlushRemoteAsync(Guid diskId, Action<string>? progress, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(options.RemoteFlushMaximumDuration);
        var flush = runtime.FlushRemoteAsync(diskId, limit.Token);
        var lowest = runtime.GetStatus(diskId).DirtyChunks;
        var lastProgress = DateTimeOffset.UtcNow;
        while (!flush.IsCompleted)
        {
            await Task.WhenAny(flush, Task.Delay(options.RemoteFlushProgressInterval)).ConfigureAwait(false);
            var status = runtime.GetStatus(diskId);
            if (status.DirtyChunks < lowest)
            {
                lowest = status.DirtyChunks;
                lastProgress = DateTimeOffset.UtcNow;
            }
            else if (DateTimeOffset.UtcNow - lastProgress >= options.RemoteFlushStallTimeout)
            {
                limit.Cancel();
            }
            progress?.Invoke($"Synchronizacja z chmurą: pozostało {status.DirtyChunks} dirty chunks");
        }
        try
        {
            await flush.ConfigureAwait(false);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            log.Write($"Disk {diskId}: remote flush before disconnect incomplete: {exception.GetType().Name}: {exception.Message}");
        }
    }

    private async Task RestoreAsync(DiskConfiguration disk)
    {
        try { await disks.RestoreAfterCancelledDisconnectAsync(disk, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception) { log.Write($"Disk {disk.DiskId}: restore after cancelled disconnect: {exception.Message}"); }
        runtime.ResumeWrites(disk.DiskId);
    }

    private async Task<DiskConfiguration> LoadAsync(Guid diskId, CancellationToken ct)
        => (await configurations.LoadAsync(ct).ConfigureAwait(false)).SingleOrDefault(item => item.DiskId == diskId)
           ?? throw new KeyNotFoundException("Nie znaleziono konfiguracji dysku.");

    private void Report(Action<string>? progress, Guid diskId, string stage)
    {
        log.Write($"Disk {diskId}: {stage}");
        progress?.Invoke(stage);
    }
}
