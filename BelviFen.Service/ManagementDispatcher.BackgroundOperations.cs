/*
 * Runs long management jobs in the background and records each job's progress, completion,
 * cancellation or failure in a shared tracker keyed by operation id. Integrity scan, repair and
 * VHDX export each fetch the disk through GetUnmountedDiskAsync, pass a progress callback into the
 * recovery component, and observe a cancellation token taken from the tracker. The recovery fork
 * job runs or resumes a coordinator, then appends a new disk configuration and drops its pending
 * fork entry. Mount and unmount pass CancellationToken.None, so they end only by completing,
 * failing or, for unmount, waiting on the user.
 */
using BelviFen.Management;
using BelviFen.Recovery;

namespace BelviFen.Service;

public sealed partial class ManagementDispatcher
{
    private async Task RunIntegrityOperationAsync(ManagementOperationProgress operation, IntegrityScanRequest request)
    {
        // The token belongs to this operation id in the tracker, so a cancel request made through
        // the tracker for this id reaches the disk lookup and the scan.
        var token = operations.Token(operation.OperationId);
        try
        {
            // The disk is fetched before the stage label is reported, so a lookup failure leaves
            // the previous label in place when Fail runs.
            var disk = await GetUnmountedDiskAsync(request.DiskId, token).ConfigureAwait(false);
            operations.Report(operation.OperationId, "Sprawdzanie chunków");
            // Each progress value from the scan goes to ReportIntegrity, and the finished report
            // object goes whole to CompleteIntegrity.
            var report = await recovery.ScanAsync(
                    disk,
                    request.Mode,
                    value => operations.ReportIntegrity(operation.OperationId, value),
                    token)
                .ConfigureAwait(false);
            operations.CompleteIntegrity(operation.OperationId, report);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // The when filter means only a cancellation of this operation's token counts as a
            // cancel; an OperationCanceledException from any other source reaches the general
            // handler and is recorded as a failure.
            operations.MarkCanceled(operation.OperationId);
        }
        catch (Exception exception)
        {
            log.Write($"Recovery scan failed: {exception}");
            // The log line interpolates the exception, so it carries its full ToString text, type
            // and stack trace included, before Fail stores it.
            operations.Fail(operation.OperationId, exception);
        }
    }

    private async Task RunRepairOperationAsync(ManagementOperationProgress operation, ExecuteRepairRequest request)
    {
        var token = operations.Token(operation.OperationId);
        try
        {
            var disk = await GetUnmountedDiskAsync(request.DiskId, token).ConfigureAwait(false);
            operations.Report(operation.OperationId, "Naprawa i read-back");
            // The third callback argument, key, is passed to ReportRecovery in the slot the fork
            // path fills with a status message.
            var report = await recovery.ExecuteRepairAsync(
                    disk,
                    request.PlanId,
                    (done, total, key) => operations.ReportRecovery(operation.OperationId, done, total, key),
                    token)
                .ConfigureAwait(false);
            // The completion text carries the repaired chunk count from the report.
            operations.CompleteRecovery(operation.OperationId, $"Naprawiono i zweryfikowano {report.Repaired} chunków.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            operations.MarkCanceled(operation.OperationId);
        }
        catch (Exception exception)
        {
            log.Write($"Repair failed: {exception}");
            operations.Fail(operation.OperationId, exception);
        }
    }

    private async Task RunExportOperationAsync(ManagementOperationProgress operation, ExportVhdxRequest request)
    {
        var token = operations.Token(operation.OperationId);
        try
        {
            var disk = await GetUnmountedDiskAsync(request.DiskId, token).ConfigureAwait(false);
            // No stage label is reported before export, unlike scan and repair; the verify flag is
            // passed through unchanged.
            var report = await recovery.ExportAsync(
                    disk,
                    request.DestinationPath,
                    request.VerifyAfterExport,
                    value => operations.ReportExport(operation.OperationId, value),
                    token)
                .ConfigureAwait(false);
            // The completion text carries the destination path and the ChunksVerified value from
            // the report.
            operations.CompleteRecovery(operation.OperationId, $"Eksport zakończony: {report.DestinationPath}; verified={report.ChunksVerified}.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            operations.MarkCanceled(operation.OperationId);
        }
        catch (Exception exception)
        {
            log.Write($"VHDX export failed: {exception}");
            operations.Fail(operation.OperationId, exception);
        }
    }

    private async Task RunRecoveryForkOperationAsync(ManagementOperationProgress operation, PendingRecoveryFork pending, BeginRecoveryForkRequest request, ProviderProductDescriptor product)
    {
        var token = operations.Token(operation.OperationId);
        try
        {
            // Progress<T> posts callbacks instead of invoking them inline, so a late callback may
            // run after the coordinator call has returned.
            var progress = new Progress<RecoveryForkProgress>(value =>
            {
                operations.ReportRecovery(operation.OperationId, value.ObjectsCompleted, value.ObjectsTotal, value.Message);
                // Once the copy is being verified, the stage label switches to full copy
                // verification; the >= comparison relies on the verification states being
                // declared after Verifying.
                if (value.State >= RecoveryForkTransactionState.Verifying)
                {
                    operations.Report(operation.OperationId, "Pełna weryfikacja kopii");
                }
            });
            RecoveryForkReport report;
            // Resume continues an existing transaction by its id; otherwise the whole plan is
            // executed from the start.
            if (pending.Resume)
            {
                report = await pending.Coordinator
                    .ResumeAsync(pending.Plan.TransactionId, progress, token)
                    .ConfigureAwait(false);
            }
            else
            {
                report = await pending.Coordinator
                    .ExecuteAsync(pending.Plan, progress, token)
                    .ConfigureAwait(false);
            }

            operations.Report(operation.OperationId, "Zapisywanie konfiguracji");
            // Configurations are loaded only after the copy has finished, so a duplicate check
            // failing here turns a completed fork into a failed operation.
            var configurations = (await this.configurations.LoadAsync(token).ConfigureAwait(false)).ToList();
            if (configurations.Any(item => item.DiskId == report.DestinationDiskId))
            {
                throw new InvalidOperationException("Odzyskany diskId jest już skonfigurowany.");
            }

            // Logical, chunk and sector sizes come from the pending manifest, while name, cache,
            // drive letter and auto-mount come from the request; the existing list is passed in as
            // well.
            var disk = BuildConfiguration(
                report.DestinationDiskId,
                request.DisplayName,
                pending.Provider,
                report.DestinationLocationOpaqueId,
                pending.Manifest.LogicalSize,
                pending.Manifest.ChunkSize,
                pending.Manifest.SectorSize,
                request.CacheLimitBytes,
                request.DriveLetter,
                request.AutoMount,
                pending.CredentialId,
                false,
                configurations,
                request.CachePath);
            configurations.Add(disk);
            // The whole list, including the new entry, is written back in one save.
            await this.configurations.SaveAsync(configurations, token).ConfigureAwait(false);
            // The pending fork is removed only after the save succeeds, so on failure or
            // cancellation it stays registered under request.TransactionId.
            _recoveryForks.TryRemove(request.TransactionId, out _);
            operations.CompleteRecovery(operation.OperationId, $"Recovery zakończone. Utworzono niezależny dysk {disk.DisplayName}.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            operations.MarkCanceled(operation.OperationId);
        }
        catch (Exception exception)
        {
            // The log line is prefixed with the product's display name.
            log.Write($"{product.DisplayName} Recovery Fork failed: {exception}");
            operations.Fail(operation.OperationId, exception);
        }
    }

    private async Task RunMountOperationAsync(ManagementOperationProgress operation, DiskIdRequest request)
    {
        try
        {
            // The licence check runs first; if it throws, the general handler marks the operation
            // failed and the mount is never attempted.
            await licensing.EnsureMayStartProtectedOperationAsync(CancellationToken.None).ConfigureAwait(false);
            await lifecycle.MountAsync(
                    request.DiskId,
                    CancellationToken.None,
                    message =>
                    {
                        // Messages starting with "Inicjalizacja" or "Przypisywanie" (ordinal,
                        // case-sensitive) collapse into one drive-letter label; for example
                        // "Inicjalizacja woluminu" is shown as that label, while other messages
                        // pass through as they are.
                        operations.Report(
                            operation.OperationId,
                            message.StartsWith("Inicjalizacja", StringComparison.Ordinal) || message.StartsWith("Przypisywanie", StringComparison.Ordinal)
                                ? "Przypisywanie litery dysku"
                                : message);
                    })
                .ConfigureAwait(false);
            operations.Complete(operation.OperationId);
        }
        catch (Exception exception)
        {
            log.Write($"Operation {operation.OperationId} mount failed: {exception}");
            operations.Fail(operation.OperationId, exception);
        }
    }

    private async Task RunUnmountOperationAsync(ManagementOperationProgress operation, UnmountRequest request)
    {
        try
        {
            var result = await lifecycle.UnmountAsync(
                    request.DiskId,
                    request.DisconnectAnyway,
                    CancellationToken.None,
                    message =>
                    {
                        // Each unmount message is both shown on the operation and written to the
                        // log.
                        operations.Report(operation.OperationId, message);
                        log.Write($"Operation {operation.OperationId} unmount: {message}");
                    })
                .ConfigureAwait(false);
            // An unmount that did not disconnect is neither completed nor failed; AwaitingUser
            // stores the result so the operation waits for a user decision.
            if (result.Disconnected)
            {
                operations.Complete(operation.OperationId);
            }
            else
            {
                operations.AwaitingUser(operation.OperationId, result);
            }
        }
        catch (Exception exception)
        {
            log.Write($"Operation {operation.OperationId} unmount failed: {exception}");
            operations.Fail(operation.OperationId, exception);
        }
    }
}
