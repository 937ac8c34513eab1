/*
 * Drives a recovery fork through a state machine that is saved on disk: each step runs one
 * provider operation through IRecoveryForkOperations, records the new state in a JSON journal
 * under transactionRoot/forks, then reports progress. States advance Planned or Failed,
 * DestinationPending, Copying, SourceValidated, DestinationVerified, Ready. ContinueAsync enters
 * at whatever state the journal holds, so a rerun skips steps already recorded. AnalyzeAsync
 * builds a plan, ExecuteAsync creates its journal, and ResumeAsync and FindResumableAsync reopen
 * existing ones. Any failure other than requested cancellation is journaled as Failed, the
 * destination is marked failed, and the exception is rethrown.
 */
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

/// <summary>
/// Coordinates recovery fork transactions with a journal-driven state machine.
/// Handles planning, copying, verification, activation, and crash-aware resume.
/// </summary>
public sealed class RecoveryForkCoordinator : IRecoveryForkCoordinator
{
    /// <summary>
    /// Compared with an ordinal StartsWith against the Error of a Failed journal; a match, together
    /// with a stored provider operation id, makes ContinueAsync reset the journal to
    /// DestinationPending instead of preparing a new destination.
    /// </summary>
    private const string LegacyExpiredMonitorErrorPrefix =
        "Adres monitorowania operacji OneDrive wygasł, ale w oczekiwanym folderze nadrzędnym";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. ReadAsync and PersistAsync
    /// share this instance, so journals round-trip with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly IRecoveryForkOperations _operations;
    private readonly string _transactionRoot;
    private readonly Action<string>? _log;

    /// <summary>
    /// Initializes a new instance of <see cref="RecoveryForkCoordinator"/>.
    /// </summary>
    /// <param name="operations">The provider-specific recovery fork operations.</param>
    /// <param name="transactionRoot">The root directory where transaction journals are stored.</param>
    /// <param name="log">Optional log action.</param>
    public RecoveryForkCoordinator(IRecoveryForkOperations operations, string transactionRoot, Action<string>? log = null)
    {
        _operations = operations;
        _log = log;
        // Made absolute once, so journal paths do not depend on later changes to the current
        // directory.
        _transactionRoot = Path.GetFullPath(transactionRoot);
    }

    /// <inheritdoc/>
    public async ValueTask<RecoveryForkPlan> AnalyzeAsync(
        string providerId,
        Guid sourceDiskId,
        Guid destinationInstallationId,
        string sourceLocationOpaqueId,
        string? destinationParentOpaqueId,
        string destinationFolderName,
        CancellationToken cancellationToken = default)
    {
        // The source location id is passed on unchecked, and the destination parent id may be
        // null.
        if (string.IsNullOrWhiteSpace(providerId)) throw new ArgumentException("ProviderId jest wymagany.");
        if (sourceDiskId == Guid.Empty) throw new ArgumentException("Source diskId jest wymagany.");
        if (destinationInstallationId == Guid.Empty) throw new ArgumentException("Destination installationId jest wymagany.");
        if (string.IsNullOrWhiteSpace(destinationFolderName)) throw new ArgumentException("Nazwa folderu docelowego jest wymagana.");
        // The snapshot stored in the plan is what IsSourceUnchangedAsync later receives with the
        // plan, and its ObjectCount and AllocatedBytes become the progress totals.
        var snapshot = await _operations.CaptureSourceAsync(sourceLocationOpaqueId, cancellationToken).ConfigureAwait(false);
        var (requiredBytes, copyMethod) = await _operations.EstimateAsync(sourceLocationOpaqueId, snapshot, cancellationToken).ConfigureAwait(false);
        // Two fresh Guids and the current time are generated on each call, so analyzing the same
        // source twice gives distinct plans. Provider id and folder name are stored trimmed.
        return new RecoveryForkPlan(
            Guid.NewGuid(), providerId.Trim(), sourceDiskId, Guid.NewGuid(),
            destinationInstallationId, sourceLocationOpaqueId, destinationParentOpaqueId,
            destinationFolderName.Trim(), snapshot, requiredBytes, copyMethod, DateTimeOffset.UtcNow);
    }

    /// <inheritdoc/>
    public async ValueTask<RecoveryForkPlan?> FindResumableAsync(
        string providerId,
        Guid sourceDiskId,
        Guid destinationInstallationId,
        string sourceLocationOpaqueId,
        CancellationToken cancellationToken = default)
    {
        // There is no index: every journal file in the folder is read on each search.
        var directory = Path.Combine(_transactionRoot, "forks");
        if (!Directory.Exists(directory)) return null;
        RecoveryForkPlan? latest = null;
        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            RecoveryForkJournal journal;
            try
            {
                journal = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or JsonException or InvalidDataException)
            {
                // Unreadable or malformed journals are logged by file name and skipped, so one
                // corrupt file does not block the search.
                _log?.Invoke($"recovery fork journal ignored path={Path.GetFileName(path)} error={exception.Message}");
                continue;
            }
            var plan = journal.Plan;
            // Only Ready is excluded, so Failed journals are offered for resume; ContinueAsync
            // then prepares a new destination for them.
            if (journal.State is RecoveryForkTransactionState.Ready) continue;
            // Provider ids compare case-insensitively but untrimmed on this side; source location
            // ids must match exactly.
            if (!string.Equals(plan.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) ||
                plan.SourceDiskId != sourceDiskId || plan.DestinationInstallationId != destinationInstallationId ||
                !string.Equals(plan.SourceLocationOpaqueId, sourceLocationOpaqueId, StringComparison.Ordinal)) continue;
            // The newest CreatedUtc wins. On equal timestamps the first enumerated file is kept,
            // and file enumeration order is not defined.
            if (latest is null || plan.CreatedUtc > latest.CreatedUtc) latest = plan;
        }
        return latest;
    }

    /// <inheritdoc/>
    public async ValueTask<RecoveryForkReport> ExecuteAsync(
        RecoveryForkPlan plan,
        IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var path = JournalPath(plan.TransactionId);
        // ExecuteAsync only starts new transactions and never overwrites an existing journal.
        if (File.Exists(path)) throw new InvalidOperationException("Transakcja recovery już istnieje. Użyj ResumeAsync.");
        var journal = new RecoveryForkJournal(plan, RecoveryForkTransactionState.Planned, null, null, 0, 0, null, null);
        // The Planned journal is written before any provider call, so a crash after this point
        // leaves a record that ResumeAsync can pick up.
        await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
        return await ContinueAsync(path, journal, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async ValueTask<RecoveryForkReport> ResumeAsync(
        Guid transactionId,
        IProgress<RecoveryForkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var path = JournalPath(transactionId);
        // A missing journal surfaces as FileNotFoundException from ReadAsync.
        var journal = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        // A finished transaction returns its report without calling the provider, so resuming
        // after completion repeats no work.
        if (journal.State is RecoveryForkTransactionState.Ready) return ToReport(journal);
        return await ContinueAsync(path, journal, progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each state block checks the state that the block before it may just have set, so one call
    /// can run from any state through to Ready. Every step persists the journal before reporting
    /// progress.
    /// </summary>
    private async ValueTask<RecoveryForkReport> ContinueAsync(
        string path,
        RecoveryForkJournal journal,
        IProgress<RecoveryForkProgress>? progress,
        CancellationToken ct)
    {
        try
        {
            // Because the reset lands on DestinationPending, the preparation block below is
            // skipped and the destination already recorded in the journal is reused.
            if (journal.State is RecoveryForkTransactionState.Failed &&
                journal.ProviderOperationId is not null &&
                (journal.Error?.StartsWith(LegacyExpiredMonitorErrorPrefix, StringComparison.Ordinal) ?? false))
            {
                // Stara wersja zapisywała wygasłe ID Version Monitor jako trwałe
                // ProviderOperationId. Destination i provider route były poprawne.
                journal = journal with
                {
                    State = RecoveryForkTransactionState.DestinationPending,
                    ProviderOperationId = null,
                    Error = null
                };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Wygasł adres monitorowania. Ponawianie bezpiecznej kopii OneDrive.");
            }
            // Failed journals re-enter here and receive a newly prepared destination that replaces
            // DestinationLocationOpaqueId; Error is cleared.
            if (journal.State is RecoveryForkTransactionState.Planned or RecoveryForkTransactionState.Failed)
            {
                var destinationId = await _operations.PreparePendingDestinationAsync(journal.Plan, ct).ConfigureAwait(false);
                journal = journal with { State = RecoveryForkTransactionState.DestinationPending, DestinationLocationOpaqueId = destinationId, Error = null };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Utworzono nieaktywny cel RecoveryPending.");
            }

            // A journal past Planned that lacks a destination throws InvalidDataException, which
            // the catch below records as Failed.
            var destination = journal.DestinationLocationOpaqueId ?? throw new InvalidDataException("Journal nie zawiera lokalizacji docelowej.");
            if (journal.State is RecoveryForkTransactionState.DestinationPending)
            {
                // The stored operation id (null on a first run) is passed so the provider can
                // resume an existing copy rather than start another.
                var copyId = await _operations.StartOrResumeCopyAsync(journal.Plan, destination, journal.ProviderOperationId, ct).ConfigureAwait(false);
                journal = journal with { State = RecoveryForkTransactionState.Copying, ProviderOperationId = copyId };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Kopiowanie danych wewnątrz providera.");
            }

            if (journal.State is RecoveryForkTransactionState.Copying)
            {
                RecoveryForkCopyCompletion copied;
                try
                {
                    copied = await _operations.WaitForCopyAsync(
                        journal.Plan,
                        destination,
                        journal.ProviderOperationId,
                        progress,
                        ct).ConfigureAwait(false);
                }
                catch (RecoveryCopyRestartRequiredException)
                {
                    // A restart is allowed only if the source is still unchanged; otherwise the
                    // failure handler below records the transaction as Failed.
                    if (!await _operations.IsSourceUnchangedAsync(journal.Plan, ct).ConfigureAwait(false))
                        throw new InvalidOperationException("Źródłowy dysk zmienił się przed ponowieniem kopiowania.");
                    // The restart is journaled as DestinationPending with no operation id before
                    // the new copy starts, so a crash before the new id is saved resumes with a
                    // fresh copy.
                    journal = journal with
                    {
                        State = RecoveryForkTransactionState.DestinationPending,
                        ProviderOperationId = null,
                        Error = null
                    };
                    await PersistAsync(path, journal, ct).ConfigureAwait(false);
                    Report(progress, journal, "Wygasł adres monitorowania. Ponawianie bezpiecznej kopii.");
                    var restartedCopyId = await _operations.StartOrResumeCopyAsync(
                        journal.Plan, destination, null, ct).ConfigureAwait(false);
                    journal = journal with
                    {
                        State = RecoveryForkTransactionState.Copying,
                        ProviderOperationId = restartedCopyId
                    };
                    await PersistAsync(path, journal, ct).ConfigureAwait(false);
                    // Only one restart happens per call; a second
                    // RecoveryCopyRestartRequiredException reaches the general catch and fails the
                    // transaction.
                    copied = await _operations.WaitForCopyAsync(
                        journal.Plan,
                        destination,
                        journal.ProviderOperationId,
                        progress,
                        ct).ConfigureAwait(false);
                }
                // The destination id the provider reports replaces both the journal value and the
                // local variable, so verification and activation use it. Counts are saved before
                // the source check, so they survive a failure there.
                journal = journal with { DestinationLocationOpaqueId = copied.DestinationLocationOpaqueId, ObjectsCopied = copied.ObjectsCopied, BytesCopied = copied.BytesCopied };
                destination = copied.DestinationLocationOpaqueId;
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                // The source is checked again after copying; a change throws and leaves the
                // transaction Failed.
                if (!await _operations.IsSourceUnchangedAsync(journal.Plan, ct).ConfigureAwait(false))
                    throw new InvalidOperationException("Źródłowy dysk zmienił się podczas kopiowania. Cel pozostaje nieaktywny.");
                journal = journal with { State = RecoveryForkTransactionState.SourceValidated };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Źródło nie zmieniło się podczas kopiowania.");
            }

            if (journal.State is RecoveryForkTransactionState.SourceValidated)
            {
                // Verification failure surfaces as an exception; a normal return advances the
                // state.
                await _operations.VerifyDestinationAsync(journal.Plan, destination, progress, ct).ConfigureAwait(false);
                journal = journal with { State = RecoveryForkTransactionState.DestinationVerified };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Kopia docelowa została zweryfikowana.");
            }

            if (journal.State is RecoveryForkTransactionState.DestinationVerified)
            {
                // Activation is the last provider step, and CompletedUtc is set only here, which
                // ToReport requires.
                await _operations.ActivateDestinationAsync(journal.Plan, destination, ct).ConfigureAwait(false);
                journal = journal with { State = RecoveryForkTransactionState.Ready, CompletedUtc = DateTimeOffset.UtcNow };
                await PersistAsync(path, journal, ct).ConfigureAwait(false);
                Report(progress, journal, "Recovery zakończone. Nowy dysk jest gotowy.");
            }

            // Throws unless every block above has brought the journal to Ready.
            return ToReport(journal);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Cancellation requested on ct is rethrown by the filter above without journaling,
            // leaving the last saved state for resume. Other errors are written with
            // CancellationToken.None, so the Failed record is saved even if ct is cancelled
            // afterwards.
            var failed = journal with { State = RecoveryForkTransactionState.Failed, Error = ex.Message };
            await PersistAsync(path, failed, CancellationToken.None).ConfigureAwait(false);
            try
            {
                // DestinationLocationOpaqueId may be null if the failure came before a destination
                // was prepared.
                await _operations.MarkDestinationFailedAsync(failed.Plan, failed.DestinationLocationOpaqueId, ex.Message, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception markerException)
            {
                // A marker error is only logged, so the original exception is the one rethrown.
                _log?.Invoke($"recovery fork failed marker error transaction={failed.Plan.TransactionId} error={markerException.Message}");
            }
            _log?.Invoke($"recovery fork failed transaction={failed.Plan.TransactionId} error={ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// A report exists only for a Ready journal that has both a destination and a completion time;
    /// any other journal throws.
    /// </summary>
    private static RecoveryForkReport ToReport(RecoveryForkJournal journal) =>
        journal.State == RecoveryForkTransactionState.Ready &&
        journal.DestinationLocationOpaqueId is not null &&
        journal.CompletedUtc is not null
            ? new RecoveryForkReport(
                journal.Plan.TransactionId,
                journal.Plan.SourceDiskId,
                journal.Plan.DestinationDiskId,
                journal.DestinationLocationOpaqueId,
                journal.ObjectsCopied,
                journal.BytesCopied,
                journal.CompletedUtc.Value)
            : throw new InvalidOperationException("Recovery fork nie osiągnął stanu Ready.");

    /// <summary>
    /// The Guid in D format plus .json matches the *.json scan in FindResumableAsync.
    /// </summary>
    private string JournalPath(Guid transactionId) => Path.Combine(_transactionRoot, "forks", $"{transactionId:D}.json");

    private static void Report(IProgress<RecoveryForkProgress>? progress, RecoveryForkJournal journal, string message)
    {
        // Totals come from the plan snapshot. Copied counts change only after WaitForCopyAsync
        // returns, so they stay at 0 in the reports issued before that point.
        progress?.Report(new RecoveryForkProgress(
            journal.State,
            journal.ObjectsCopied,
            journal.Plan.SourceSnapshot.ObjectCount,
            journal.BytesCopied,
            journal.Plan.SourceSnapshot.AllocatedBytes,
            message));
    }

    private static async ValueTask<RecoveryForkJournal> ReadAsync(string path, CancellationToken ct)
    {
        // Because FileNotFoundException is an IOException, FindResumableAsync skips a file that
        // vanishes between enumeration and read.
        if (!File.Exists(path)) throw new FileNotFoundException("Nie znaleziono transakcji recovery.", path);
        await using var stream = File.OpenRead(path);
        // A file holding the JSON literal null deserializes to null and is rejected here.
        return await JsonSerializer.DeserializeAsync<RecoveryForkJournal>(stream, Json, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("Pusty journal recovery fork.");
    }

    private static async ValueTask PersistAsync(string path, RecoveryForkJournal journal, CancellationToken ct)
    {
        // Creates the forks folder on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The journal is written to a side file and then moved over the real one, so a crash
        // during a write leaves the previous journal intact.
        var temporary = path + ".tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, journal, Json, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            // Flush(true) also asks the OS to write its buffers to disk, in addition to
            // WriteThrough.
            stream.Flush(true);
        }
        // Overwrite is true so the move replaces the existing journal in one step.
        File.Move(temporary, path, true);
    }
}
