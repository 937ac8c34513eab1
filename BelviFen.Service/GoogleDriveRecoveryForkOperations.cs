/*
 * Carries out the recovery-fork steps for a Google Drive disk. It fingerprints the source folder,
 * estimates and runs a copy inside the provider, verifies the copy, then rebinds the copy to a new
 * disk id. Each method opens its own short-lived object store or copy helper from the shared
 * credential and log callback, so nothing carries over between calls except the plan and the
 * provider operation id. The snapshot fingerprint stored in the plan is what
 * IsSourceUnchangedAsync compares against. VerifyDestinationAsync expects the copy to still carry
 * the source disk id, which ActivateDestinationAsync then replaces with the destination id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelviFen.Cloud;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.GoogleDrive;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

internal sealed class GoogleDriveRecoveryForkOperations(
    GoogleDriveStoredCredential credential, Action<string> log) : IRecoveryForkOperations
{
    public async ValueTask<RecoveryForkSourceSnapshot> CaptureSourceAsync(
        string sourceLocationOpaqueId, CancellationToken cancellationToken = default)
    {
        await using var store = Store(sourceLocationOpaqueId);
        // Each entry joins an object's key, length, version token and content hash with newlines,
        // so a change to any of these in any object changes the fingerprint.
        var entries = new List<string>();
        long bytes = 0;
        await foreach (var key in store.ListAsync(string.Empty, cancellationToken).ConfigureAwait(false))
        {
            var information = await store.StatAsync(key, cancellationToken).ConfigureAwait(false);
            entries.Add($"{key}\n{information.Length}\n{information.VersionToken}\n{information.ContentHash}");
            // Only objects under blocks/ add to the byte total, while the entry count covers every
            // key; checked makes an overflowing total throw instead of wrapping.
            if (key.StartsWith("blocks/", StringComparison.Ordinal)) bytes = checked(bytes + information.Length);
        }
        // An ordinal sort makes the hash independent of listing order: two listings of the same
        // objects in different orders produce the same fingerprint.
        entries.Sort(StringComparer.Ordinal);
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n--\n", entries))));
        return new RecoveryForkSourceSnapshot(
            fingerprint, entries.Count, bytes, DateTimeOffset.UtcNow);
    }

    public async ValueTask<(long RequiredBytes, string Method)> EstimateAsync(
        string sourceLocationOpaqueId, RecoveryForkSourceSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        // Creates a fresh copy helper and passes through its required additional bytes and method
        // name.
        await using var copy = new GoogleDriveRecoveryCopy(credential, log);
        var estimate = await copy.EstimateAsync(sourceLocationOpaqueId, cancellationToken).ConfigureAwait(false);
        return (estimate.RequiredAdditionalBytes, estimate.Method);
    }

    public ValueTask<string> PreparePendingDestinationAsync(
        RecoveryForkPlan plan, CancellationToken cancellationToken = default)
    {
        // The copy must not be placed inside the source folder itself. The parent id is returned
        // unchanged, and the destination folder name travels in the copy request instead.
        if (plan.SourceLocationOpaqueId == plan.DestinationParentOpaqueId)
            throw new InvalidOperationException("Folder źródłowy nie może być folderem nadrzędnym kopii recovery.");
        return ValueTask.FromResult(plan.DestinationParentOpaqueId);
    }

    public async ValueTask<string> StartOrResumeCopyAsync(
        RecoveryForkPlan plan, string destinationLocationOpaqueId,
        string? existingOperationId, CancellationToken cancellationToken = default)
    {
        await using var copy = new GoogleDriveRecoveryCopy(credential, log);
        // Passing existingOperationId lets the helper resume an earlier copy; the returned
        // operation id is what WaitForCopyAsync later needs.
        var operation = await copy.StartOrResumeAsync(
            Request(plan), existingOperationId, cancellationToken).ConfigureAwait(false);
        return operation.OperationId;
    }

    public async ValueTask<RecoveryForkCopyCompletion> WaitForCopyAsync(
        RecoveryForkPlan plan, string destinationLocationOpaqueId, string providerOperationId,
        IProgress<RecoveryForkProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(providerOperationId))
            throw new InvalidDataException("Brak identyfikatora operacji kopiowania Google Drive.");
        await using var copy = new GoogleDriveRecoveryCopy(credential, log);
        // Provider progress is translated into CopyingInProvider fork progress; with no progress
        // sink, no callback is created.
        var callback = progress is null ? null : new Progress<ProviderRecoveryCopyProgress>(value => progress.Report(new RecoveryForkProgress(
            RecoveryForkTransactionState.CopyingInProvider, value.ObjectsCompleted,
            value.ObjectsTotal, value.BytesCompleted, value.BytesTotal,
            $"Kopiowanie w Google Drive: {value.CurrentKey}")));
        var result = await copy.WaitForCompletionAsync(
            Request(plan), new ProviderRecoveryOperation(providerOperationId, providerOperationId),
            callback, cancellationToken).ConfigureAwait(false);
        return new RecoveryForkCopyCompletion(result.DestinationFolderOpaqueId,
            result.ObjectsCopied, result.BytesCopied);
    }

    public async ValueTask<bool> IsSourceUnchangedAsync(
        RecoveryForkPlan plan, CancellationToken cancellationToken = default)
    {
        // Rescans and rehashes the entire source folder and compares the result ordinally with the
        // fingerprint captured in the plan.
        var current = await CaptureSourceAsync(
            plan.SourceLocationOpaqueId, cancellationToken).ConfigureAwait(false);
        return string.Equals(current.Fingerprint, plan.SourceSnapshot.Fingerprint, StringComparison.Ordinal);
    }

    public async ValueTask VerifyDestinationAsync(
        RecoveryForkPlan plan, string destinationLocationOpaqueId,
        IProgress<RecoveryForkProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var store = Store(destinationLocationOpaqueId);
        var inspected = await ManifestInspector.InspectAsync(store, cancellationToken).ConfigureAwait(false);
        // The copy must be recognised as an existing disk whose manifest still carries the source
        // disk id, because activation has not yet rewritten it.
        if (inspected.Kind != FolderInspectionKind.ExistingDisk
            || inspected.Manifest?.DiskId != plan.SourceDiskId)
            throw new InvalidDataException("Kopia recovery nie zawiera oczekiwanego manifestu źródłowego.");
        _ = await InstallationBoundOwnership.ReadAsync(store, cancellationToken).ConfigureAwait(false);
        // Integrity data must already exist in the copy, carried over from the source, because the
        // full scan below relies on it.
        if (!await store.ExistsAsync("integrity/format.json", cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Źródłowy dysk nie ma aktywnej ochrony integralności. Zainicjalizuj ją przed recovery.");
        // Opened under the source disk id, because at this stage the copy still belongs to the
        // source.
        await using var integrity = await IntegrityChunkStore.OpenAsync(
            store, plan.SourceDiskId, log, cancellationToken).ConfigureAwait(false);
        var report = await integrity.ScanAsync(
            IntegrityScanMode.Full, value => progress?.Report(new RecoveryForkProgress(
                RecoveryForkTransactionState.Verifying, value.ChunksChecked, value.ChunksTotal,
                value.BytesChecked, value.BytesTotal, $"Weryfikowanie {value.CurrentKey}")), cancellationToken)
            .ConfigureAwait(false);
        // Any single issue fails verification; the message reports how many were found.
        if (!report.Success)
            throw new ChunkStoreIntegrityException(
                $"Kopia Google Drive nie przeszła weryfikacji: {report.Issues.Count} problemów.");
    }

    public async ValueTask ActivateDestinationAsync(
        RecoveryForkPlan plan, string destinationLocationOpaqueId,
        CancellationToken cancellationToken = default)
    {
        await using var store = Store(destinationLocationOpaqueId);
        // All keys under integrity are gathered first and deleted afterwards, so the listing is
        // not consumed while objects are being removed; they belong to the source disk id.
        var integrityKeys = new List<string>();
        await foreach (var key in store.ListAsync("integrity", cancellationToken).ConfigureAwait(false))
            integrityKeys.Add(key);
        foreach (var key in integrityKeys)
            await store.DeleteAsync(key, cancellationToken).ConfigureAwait(false);
        var inspected = await ManifestInspector.InspectAsync(store, cancellationToken).ConfigureAwait(false);
        // Either disk id is accepted, so a rerun after the manifest has already been rewritten to
        // the destination id still passes.
        if (inspected.Manifest is null
            || (inspected.Manifest.DiskId != plan.SourceDiskId
                && inspected.Manifest.DiskId != plan.DestinationDiskId))
            throw new InvalidDataException("Manifest kopii zmienił się przed aktywacją.");
        await ManifestInspector.WriteCanonicalAsync(
            store, inspected.Manifest with { DiskId = plan.DestinationDiskId }, cancellationToken).ConfigureAwait(false);
        // An Initialize scan under the destination id rebuilds the integrity data; the block scope
        // disposes this store before ownership is activated.
        await using (var integrity = await IntegrityChunkStore.OpenAsync(
            store, plan.DestinationDiskId, log, cancellationToken).ConfigureAwait(false))
        {
            var integrityReport = await integrity.ScanAsync(
                IntegrityScanMode.Initialize, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!integrityReport.Success)
                throw new ChunkStoreIntegrityException("Nie udało się odbudować integralności kopii Google Drive.");
        }
        // Ownership activation uses a new store opened after the integrity store has been
        // disposed.
        await using var activationStore = Store(destinationLocationOpaqueId);
        await InstallationBoundOwnership.ActivateRecoveryCopyAsync(
            activationStore, plan.SourceDiskId, plan.DestinationDiskId,
            plan.DestinationInstallationId, cancellationToken).ConfigureAwait(false);
        log($"Google Drive recovery activated source={plan.SourceDiskId} destination={plan.DestinationDiskId}");
    }

    public async ValueTask MarkDestinationFailedAsync(
        RecoveryForkPlan plan, string destinationLocationOpaqueId,
        string error, CancellationToken cancellationToken = default)
    {
        // Nothing is written when there is no destination folder or when it is only the parent, so
        // the marker never lands in the parent folder.
        if (string.IsNullOrWhiteSpace(destinationLocationOpaqueId)
            || destinationLocationOpaqueId == plan.DestinationParentOpaqueId)
            return;
        try
        {
            await using var store = Store(destinationLocationOpaqueId);
            await store.WriteAsync("recovery-failed.json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                transactionId = plan.TransactionId,
                sourceDiskId = plan.SourceDiskId,
                failedUtc = DateTimeOffset.UtcNow,
                error = error.Length > 1000 ? error[..1000] : error
            }), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // A failure to write the marker is logged and swallowed, so marking failure never
            // throws.
            log($"Google Drive recovery failed marker could not be written: {exception.Message}");
        }
    }

    /// <summary>
    /// Each call creates a new store bound to the shared credential and the given folder.
    /// </summary>
    private GoogleDriveObjectStore Store(string location) => new(credential, location, log);

    private static ProviderRecoveryCopyRequest Request(RecoveryForkPlan plan) => new(
        plan.SourceLocationOpaqueId, plan.DestinationParentOpaqueId,
        plan.DestinationFolderName, plan.SourceDiskId, plan.DestinationDiskId);
}
