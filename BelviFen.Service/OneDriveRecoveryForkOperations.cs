/*
 * Runs the recovery fork steps against OneDrive: fingerprint the source folder, estimate and run
 * an in-provider copy into a new folder under the destination parent, check that the source did
 * not change, verify the copy, then rebind it to the destination disk id. Every object-store
 * access opens a fresh OneDriveVersionedObjectStore over the constructor credential and persist
 * callback. Copy calls use a per-call HttpClient and the shared token provider. The plan carries
 * source, parent and disk ids between steps. The operation id returned by StartOrResumeCopyAsync
 * is the one WaitForCopyAsync needs.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using BelviFen.Cloud;
using BelviFen.Management;
using BelviFen.Recovery;
using BelviFen.Storage.Chunk;
using BelviFen.Storage.OneDrive;

namespace BelviFen.Service;

internal sealed class OneDriveRecoveryForkOperations(
    OneDriveStoredCredential credential,
    Func<OneDriveStoredCredential, CancellationToken, ValueTask> persistCredential,
    Action<string> log) : IRecoveryForkOperations
{
    /// <summary>
    /// One token provider serves every copy call in this instance, so a token obtained in one step
    /// can be reused by the next.
    /// </summary>
    private readonly OneDriveAccessTokenProvider _tokens = new(credential, persistCredential);

    /// <summary>
    /// The fingerprint is SHA-256 over sorted "key\nlength\nversion" lines joined by "\n--\n". Any
    /// added, removed, resized or re-versioned object therefore changes it. Only keys under
    /// "blocks/" count toward the byte total: keys manifest.json (200 bytes) and blocks/a (4096)
    /// give 2 entries and 4096 bytes.
    /// </summary>
    public async ValueTask<RecoveryForkSourceSnapshot> CaptureSourceAsync(
        string sourceLocationOpaqueId,
        CancellationToken cancellationToken = default)
    {
        await using var store = Store(sourceLocationOpaqueId);
        var entries = new List<string>();
        long bytes = 0;
        await foreach (var key in store.ListAsync(string.Empty, cancellationToken).ConfigureAwait(false))
        {
            var info = await store.StatAsync(key, cancellationToken).ConfigureAwait(false);
            entries.Add($"{key}\n{info.Length}\n{info.VersionToken}");
            // checked makes a total past long.MaxValue throw OverflowException instead of wrapping
            // negative.
            if (key.StartsWith("blocks/", StringComparison.Ordinal)) bytes = checked(bytes + info.Length);
        }
        // Ordinal sorting makes the fingerprint independent of the order in which the store lists
        // keys.
        entries.Sort(StringComparer.Ordinal);
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n--\n", entries))));
        return new RecoveryForkSourceSnapshot(fingerprint, entries.Count, bytes, DateTimeOffset.UtcNow);
    }

    public async ValueTask<(long RequiredBytes, string Method)> EstimateAsync(
        string sourceLocationOpaqueId,
        RecoveryForkSourceSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        // The client lives only for this call and is disposed when it returns.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        var estimate = await new OneDriveRecoveryCopy(
            http,
            _tokens.GetAsync,
            log).EstimateAsync(sourceLocationOpaqueId, cancellationToken).ConfigureAwait(false);
        return (estimate.RequiredAdditionalBytes, estimate.Method);
    }

    public ValueTask<string> PreparePendingDestinationAsync(
        RecoveryForkPlan plan,
        CancellationToken cancellationToken = default)
    {
        // The new copy folder is created under the parent, so a parent equal to the source would
        // put the copy inside the folder being copied.
        if (plan.SourceLocationOpaqueId == plan.DestinationParentOpaqueId)
            throw new InvalidOperationException("Folder źródłowy nie może być folderem nadrzędnym kopii recovery.");

        // Folder docelowy powstaje dopiero w fazie kopiowania; do tego czasu plan recovery
        // wskazuje jego folder nadrzędny.
        return ValueTask.FromResult(plan.DestinationParentOpaqueId);
    }

    /// <summary>
    /// A non-null existingOperationId lets OneDriveRecoveryCopy resume that operation. The returned
    /// id must be kept for WaitForCopyAsync.
    /// </summary>
    public async ValueTask<string> StartOrResumeCopyAsync(
        RecoveryForkPlan plan,
        string destinationLocationOpaqueId,
        string? existingOperationId,
        CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        var operation = await new OneDriveRecoveryCopy(
            http,
            _tokens.GetAsync,
            log).StartOrResumeAsync(Request(plan), existingOperationId, cancellationToken).ConfigureAwait(false);
        return operation.OperationId;
    }

    public async ValueTask<RecoveryForkCopyCompletion> WaitForCopyAsync(
        RecoveryForkPlan plan,
        string destinationLocationOpaqueId,
        string providerOperationId,
        IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // A blank id is rejected before any client or network call is made.
        if (string.IsNullOrWhiteSpace(providerOperationId))
            throw new InvalidDataException("Brak identyfikatora operacji kopiowania OneDrive.");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        var copy = new OneDriveRecoveryCopy(http, _tokens.GetAsync, log);
        // Provider progress is reported as CopyingInProvider with the same object and byte counts.
        // When the caller passes no progress sink, no adapter is built.
        var providerProgress = progress is null ? null : new Progress<ProviderRecoveryCopyProgress>(value =>
            progress.Report(new(RecoveryForkTransactionState.CopyingInProvider, value.ObjectsCompleted,
                value.ObjectsTotal, value.BytesCompleted, value.BytesTotal, "Kopiowanie danych wewnątrz OneDrive")));
        ProviderRecoveryCopyResult result;
        try
        {
            // Only an expiry that the provider marks as safely restartable becomes
            // RecoveryCopyRestartRequiredException. Any other failure propagates unchanged.
            result = await copy.WaitForCompletionAsync(
                    Request(plan),
                    new ProviderRecoveryOperation(providerOperationId),
                    providerProgress,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (CloudOperationExpiredException ex) when (ex.CanRestartSafely)
        {
            // Nie owijamy tego w fatalny wyjątek transakcji: orchestrator może bezpiecznie
            // uruchomić kopiowanie ponownie.
            throw new RecoveryCopyRestartRequiredException(ex.Message, ex);
        }
        // The destination folder id comes from the provider result, because the folder exists only
        // once the copy has run.
        return new(result.DestinationFolderOpaqueId, result.ObjectsCopied, result.BytesCopied);
    }

    public async ValueTask<bool> IsSourceUnchangedAsync(
        RecoveryForkPlan plan,
        CancellationToken cancellationToken = default)
    {
        // The source is fingerprinted again in full. Any differing key, length, version token or
        // entry count gives a different hash, and the method returns false.
        var current = await CaptureSourceAsync(plan.SourceLocationOpaqueId, cancellationToken).ConfigureAwait(false);
        return string.Equals(current.Fingerprint, plan.SourceSnapshot.Fingerprint, StringComparison.Ordinal);
    }

    public async ValueTask VerifyDestinationAsync(
        RecoveryForkPlan plan,
        string destinationLocationOpaqueId,
        IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using var store = Store(destinationLocationOpaqueId);
        // The copy must still be an existing disk whose manifest names the source disk id. A
        // missing manifest fails this check too.
        var copied = await BelviFen.Management.ManifestInspector.InspectAsync(store, cancellationToken).ConfigureAwait(false);
        if (copied.Kind != FolderInspectionKind.ExistingDisk || copied.Manifest?.DiskId != plan.SourceDiskId)
            throw new InvalidDataException("Kopia recovery nie zawiera oczekiwanego manifestu źródłowego.");
        // The result is discarded; only the call's completion matters here.
        _ = await InstallationBoundOwnership.ReadAsync(store, cancellationToken).ConfigureAwait(false);

        // Without the integrity format file there is nothing to scan against, so recovery stops
        // with instructions for the source machine.
        if (!await store.ExistsAsync("integrity/format.json", cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Źródłowy dysk nie ma zainicjalizowanej ochrony integralności. Uruchom pełną inicjalizację ochrony na komputerze źródłowym przed recovery.");

        await using var integrity = await IntegrityChunkStore.OpenAsync(store, plan.SourceDiskId, log, cancellationToken)
            .ConfigureAwait(false);
        // This is a full scan under the source disk id. Each report carries the current key as
        // VerifyingCopy progress. With a null sink, reports are dropped.
        var scan = await integrity.ScanAsync(IntegrityScanMode.Full, value =>
            progress?.Report(new(RecoveryForkTransactionState.VerifyingCopy, value.ChunksChecked,
                value.ChunksTotal, value.BytesChecked, value.BytesTotal, $"Weryfikowanie {value.CurrentKey}")),
            cancellationToken).ConfigureAwait(false);
        // A single reported issue is enough to fail verification. The message gives the issue
        // count.
        if (!scan.Success) throw new ChunkStoreIntegrityException($"Kopia recovery nie przeszła weryfikacji: {scan.Issues.Count} problemów.");
    }

    public async ValueTask ActivateDestinationAsync(
        RecoveryForkPlan plan,
        string destinationLocationOpaqueId,
        CancellationToken cancellationToken = default)
    {
        await using var store = Store(destinationLocationOpaqueId);
        var integrityKeys = new List<string>();
        // Keys are collected first and deleted afterwards, so the listing is not changed while it
        // is being enumerated. The source's integrity data is removed so it can be rebuilt under
        // the new id.
        await foreach (var key in store.ListAsync("integrity", cancellationToken).ConfigureAwait(false))
            integrityKeys.Add(key);
        foreach (var key in integrityKeys)
            await store.DeleteAsync(key, cancellationToken).ConfigureAwait(false);

        var inspection = await BelviFen.Management.ManifestInspector.InspectAsync(store, cancellationToken).ConfigureAwait(false);
        // A manifest already carrying the destination id is accepted too. If an earlier run
        // rewrote the manifest and then failed during the rebuild, a retry still passes this
        // check.
        if (inspection.Manifest is null || (inspection.Manifest.DiskId != plan.SourceDiskId && inspection.Manifest.DiskId != plan.DestinationDiskId))
            throw new InvalidDataException("Manifest kopii zmienił się przed aktywacją.");
        // Only the disk id changes; all other manifest fields are copied from what was read.
        var destinationManifest = inspection.Manifest with { DiskId = plan.DestinationDiskId };
        await BelviFen.Management.ManifestInspector.WriteCanonicalAsync(store, destinationManifest, cancellationToken).ConfigureAwait(false);
        await using var integrity = await IntegrityChunkStore.OpenAsync(store, plan.DestinationDiskId, log, cancellationToken)
            .ConfigureAwait(false);
        // Initialize mode rebuilds integrity data for the destination disk id, with no progress
        // reporting.
        var rebuilt = await integrity.ScanAsync(IntegrityScanMode.Initialize, null, cancellationToken).ConfigureAwait(false);
        if (!rebuilt.Success)
            throw new ChunkStoreIntegrityException("Nie udało się odbudować ochrony integralności kopii recovery.");
        await using var activationStore = Store(destinationLocationOpaqueId);
        // Ownership is switched only after the manifest and integrity data already carry the
        // destination id.
        await InstallationBoundOwnership.ActivateRecoveryCopyAsync(
            activationStore,
            plan.SourceDiskId,
            plan.DestinationDiskId,
            plan.DestinationInstallationId,
            cancellationToken).ConfigureAwait(false);
        log($"OneDrive recovery activated source={plan.SourceDiskId} destination={plan.DestinationDiskId}");
    }

    public async ValueTask MarkDestinationFailedAsync(
        RecoveryForkPlan plan,
        string destinationLocationOpaqueId,
        string error,
        CancellationToken cancellationToken = default)
    {
        // Nie kasujemy celu. Marker zapisujemy wyłącznie w folderze docelowym kopii,
        // nigdy w jego folderze nadrzędnym.
        if (string.IsNullOrWhiteSpace(destinationLocationOpaqueId) || destinationLocationOpaqueId == plan.DestinationParentOpaqueId)
            return;
        try
        {
            await using var store = Store(destinationLocationOpaqueId);
            // The error text is cut to its first 1000 characters. A write failure is only logged,
            // so marking never replaces the failure that led here.
            await store.WriteAsync("recovery-failed.json", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = 1,
                transactionId = plan.TransactionId,
                sourceDiskId = plan.SourceDiskId,
                failedAtUtc = DateTimeOffset.UtcNow,
                error = error.Length <= 1000 ? error : error[..1000]
            }), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) { log("OneDrive recovery failed marker could not be written: " + ex.Message); }
    }

    /// <summary>
    /// Each call returns a new store that the caller disposes. All of them share the constructor
    /// credential and persist callback.
    /// </summary>
    private OneDriveVersionedObjectStore Store(string location)
        => new(credential, location, log, persistCredential: persistCredential);

    /// <summary>
    /// Start and wait both build the request here, so both see the same source, parent, folder name
    /// and disk ids.
    /// </summary>
    private static ProviderRecoveryCopyRequest Request(RecoveryForkPlan plan)
        => new(
            plan.SourceLocationOpaqueId,
            plan.DestinationParentOpaqueId,
            plan.DestinationFolderName,
            plan.SourceDiskId,
            plan.DestinationDiskId);
}
