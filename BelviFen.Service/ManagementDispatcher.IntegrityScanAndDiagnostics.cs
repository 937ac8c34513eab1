/*
 * Runs disk integrity scans as background operations and assembles a diagnostics snapshot for all
 * configured disks. A scan holds the disk's writes, flushes the local and then the remote data,
 * and scans the chunks. It reports each stage and its progress to the shared operation tracker
 * under one operation id. Diagnostics combine the stored disk configurations, per-disk runtime
 * status, the cloud provider list and the state of the Windows iSCSI service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using BelviFen.Cloud;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.Cache;
using BelviFen.Storage.Dropbox;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    /// <summary>
    /// Returns the tracked operation at once, while the scan runs on the thread pool; callers
    /// follow the result through its operation id.
    /// </summary>
    private ManagementOperationProgress BeginIntegrityScan(IntegrityScanRequest request)
    {
        ManagementOperationProgress operation = operations.Begin("Kontrola integralności dysku", request.DiskId,
            ["Synchronizacja cache", "Sprawdzanie chunków", "Raport integralności"]);
        // The task is discarded rather than awaited, so every exception is caught inside it and
        // recorded on the operation.
        _ = Task.Run(async () =>
        {
            // Writes are resumed on every path: success, cancellation or failure. If SuspendWrites
            // throws (the disk is not running), the operation fails and ResumeWrites does nothing.
            CancellationToken token = operations.Token(operation.OperationId);
            try
            {
                // Writes are held before either flush, so no new data lands between the flushes
                // and the scan.
                runtime.SuspendWrites(request.DiskId);
                await runtime.FlushLocalAsync(request.DiskId, token).ConfigureAwait(false);
                await runtime.FlushRemoteAsync(request.DiskId, token).ConfigureAwait(false);
                // Moves the reported stage to the second of the three labels given to Begin.
                operations.Report(operation.OperationId, "Sprawdzanie chunków");
                IntegrityScanReport integrity = await runtime.ScanIntegrityAsync(request.DiskId, request.Mode, progress =>
                {
                    operations.ReportIntegrity(operation.OperationId, progress);
                }, token).ConfigureAwait(false);
                operations.CompleteIntegrity(operation.OperationId, integrity);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                operations.MarkCanceled(operation.OperationId);
            }
            catch (Exception exception)
            {
                log.Write($"Operation {operation.OperationId} integrity scan failed: {exception}");
                operations.Fail(operation.OperationId, exception);
            }
            finally
            {
                runtime.ResumeWrites(request.DiskId);
            }
        });
        return operation;
    }

    public async Task<DiagnosticsSnapshot> GetDiagnosticsAsync(CancellationToken ct)
    {
        IReadOnlyList<DiskConfiguration> disks = await configurations.LoadAsync(ct).ConfigureAwait(false);
        // Holds one status per configured disk, in configuration order.
        DiskRuntimeStatus[] statuses = disks.Select(item => runtime.GetStatus(item.DiskId)).ToArray();
        IReadOnlyList<CloudProviderView> providers = await ListProvidersAsync(ct).ConfigureAwait(false);

        string iscsiStatus;
        try
        {
            using ServiceController iscsiService = new ServiceController("MSiSCSI");
            // Reading Status throws when the service is not installed, so that case falls through
            // to the catch below.
            iscsiStatus = iscsiService.Status == ServiceControllerStatus.Running ? "Uruchomiona" : iscsiService.Status.ToString();
        }
        catch
        {
            iscsiStatus = "Nieznany";
        }

        // Lease, health and chunk fields describe only this first mounted disk, even when
        // mountedCount is above one.
        DiskRuntimeStatus active = statuses.FirstOrDefault(item => item.MountState == DiskMountState.Mounted);
        int mountedCount = statuses.Count(item => item.MountState == DiskMountState.Mounted);
        string mountState = statuses.Any(item => item.MountState == DiskMountState.Mounted) ? "Aktywny" : "Nieaktywny";
        // First throws when the provider list has no Dropbox entry, which fails the whole call.
        string providerStatus = providers.First(item => item.Provider == StorageProvider.Dropbox).Status;
        // Uses the first configured disk's cache path, or ProgramData\BelviFen\Cache when no disk
        // is configured.
        string cachePath = disks.FirstOrDefault()?.CachePath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelviFen", "Cache");
        // Cache and dirty totals cover every configured disk, mounted or not.
        long cacheSize = statuses.Sum(item => item.CacheSizeBytes);
        long cacheLimit = statuses.Sum(item => item.CacheLimitBytes);
        int dirtyChunks = statuses.Sum(item => item.DirtyChunks);
        long dirtyBytes = statuses.Sum(item => item.DirtyBytes);
        // Max over nullable values gives null when no disk has synced yet.
        DateTimeOffset? lastRemoteSync = statuses.Where(item => item.LastRemoteSync.HasValue).Select(item => item.LastRemoteSync).Max();
        OwnershipState ownership = active?.Ownership ?? OwnershipState.NoLease;
        // The "N" format gives 32 hex digits with no hyphens, so a lease id of 3f2a9c41-… is shown
        // as "3f2a9c41".
        string leaseId = active?.LeaseId?.ToString("N").Substring(0, 8);

        // When no disk is mounted, the nullable fields stay null, states fall back to Unknown and
        // the chunk counts to zero.
        return new DiagnosticsSnapshot(
            "Uruchomiona",
            iscsiStatus,
            disks.Count,
            mountedCount,
            mountState,
            providerStatus,
            cachePath,
            cacheSize,
            cacheLimit,
            dirtyChunks,
            dirtyBytes,
            lastRemoteSync,
            ownership,
            leaseId,
            active?.FencingToken,
            active?.LastLeaseRenew,
            active?.LeaseExpires,
            active?.Health ?? DiskHealthState.Unknown,
            active?.IntegrityProtection ?? IntegrityProtectionState.Unknown,
            active?.AllocatedChunks ?? 0,
            active?.VerifiedChunks ?? 0,
            active?.CorruptedChunks ?? 0,
            active?.MissingChunks ?? 0,
            active?.LastQuickScan,
            active?.LastFullScan,
            active?.LastIntegrityError);
    }
}
