/*
 * Runs a repair plan chunk by chunk and records its progress in a JSON journal under
 * transactionRoot/diskId/transactions/planId.json. The journal is written as Planned, then
 * InProgress, then ReadBackVerified after each repaired chunk, and finally Completed, or Failed if
 * anything throws. Each chunk's bytes come from a local clean copy or a provider revision, or are
 * handled by a local recovery source. The bytes are hash-checked before the write, and the stored
 * chunk is read back after it. FindIncompleteTransactionsAsync reads the same journals later to
 * report any plan that never reached Completed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelviFen.Leasing;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

/// <summary>
/// Executes repair plans and persists a transaction journal before and after each remote mutation.
/// </summary>
public sealed class RepairExecutor(IIntegrityRecoveryStore integrity, IRemoteWriteGate writeGate,
    string transactionRoot, Guid diskId, IVerifiedCleanChunkSource? cleanCache = null,
    IProviderRevisionSource? revisions = null, Action<string>? log = null) : IRepairExecutor
{
    private readonly IIntegrityRecoveryStore _integrity = integrity;
    private readonly IRemoteWriteGate _writeGate = writeGate;
    private readonly string _transactionRoot = transactionRoot;
    private readonly Guid _diskId = diskId;
    /// <summary>
    /// Optional. When it also implements ILocalChunkRecoverySource, RepairableRemoteCopy items are
    /// repaired through it instead of through ResolveSourceAsync.
    /// </summary>
    private readonly IVerifiedCleanChunkSource? _cleanCache = cleanCache;
    private readonly IProviderRevisionSource? _revisions = revisions;
    private readonly Action<string>? _log = log;
    /// <summary>
    /// Both the journal writer and FindIncompleteTransactionsAsync use these options, so property
    /// naming stays consistent between writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Reports a journal in any state except Completed, including Failed ones. A journal that
    /// deserializes to null throws and aborts the whole scan. Leftover .tmp files do not match the
    /// *.json pattern.
    /// </summary>
    public static async ValueTask<IReadOnlyList<IncompleteRepairTransaction>> FindIncompleteTransactionsAsync(
        string transactionRoot, Guid diskId, CancellationToken cancellationToken = default)
    {
        // This must match the directory built in ExecuteRepairAsync, or journals will not be
        // found.
        string directory = Path.Combine(Path.GetFullPath(transactionRoot), diskId.ToString("D"), "transactions");
        if (!Directory.Exists(directory)) return [];
        List<IncompleteRepairTransaction> result = [];
        foreach (string path in Directory.EnumerateFiles(directory, "*.json"))
        {
            await using FileStream stream = File.OpenRead(path);
            RepairJournal journal = await JsonSerializer.DeserializeAsync<RepairJournal>(stream, Json,
                cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Pusty repair journal: " + path);
            if (journal.State != RepairTransactionState.Completed)
                result.Add(new(journal.PlanId, path, journal.State, journal.Error));
        }
        return result;
    }

    public async ValueTask<RepairExecutionReport> ExecuteRepairAsync(RepairPlan plan,
        Action<int, int, string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Both checks run before any journal exists, so a rejected plan leaves no file behind.
        if (plan.DiskId != _diskId) throw new InvalidOperationException("RepairPlan dotyczy innego dysku.");
        if (plan.UnrecoverableCount != 0) throw new InvalidOperationException("Plan zawiera problemy Unrecoverable. BelviFen nie wykona częściowej naprawy w ciemno.");
        // The gate is checked here before the first write and again before each item.
        await _writeGate.EnsureRemoteWriteAllowedAsync(cancellationToken).ConfigureAwait(false);
        string directory = Path.Combine(Path.GetFullPath(_transactionRoot), _diskId.ToString("D"), "transactions");
        Directory.CreateDirectory(directory);
        // The file is named after the plan id, so running the same plan again overwrites its
        // earlier journal with a fresh Planned state.
        string path = Path.Combine(directory, $"{plan.PlanId:D}.json");
        RepairJournal journal = new(plan.PlanId, _diskId, RepairTransactionState.Planned, DateTimeOffset.UtcNow, null,
            plan.Items, []);
        // This write sits outside the try block, so if it fails no Failed journal is recorded.
        await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
        List<RepairAuditEntry> audit = [];
        int repaired = 0;
        try
        {
            journal = journal with { State = RepairTransactionState.InProgress };
            await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
            foreach (RepairPlanItem item in plan.Items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await _writeGate.EnsureRemoteWriteAllowedAsync(cancellationToken).ConfigureAwait(false);
                // On this path the recovery source performs the write itself. The hash of the
                // bytes it returns is recorded as the after-hash, and no _log line is written.
                if (item.Problem == RecoveryProblemKind.RepairableRemoteCopy &&
                    _cleanCache is ILocalChunkRecoverySource localVersionedSource)
                {
                    string repairedRemoteHash = Hash(await localVersionedSource.RepairCleanFromVerifiedRemoteAsync(
                        item.Key, item.ExpectedSha256!, cancellationToken).ConfigureAwait(false));
                    repaired++;
                    RepairAuditEntry auditEntry = new(DateTimeOffset.UtcNow, _diskId, plan.PlanId, item.Key, item.Problem,
                        item.Source, item.ExpectedSha256, repairedRemoteHash, "SUCCESS");
                    audit.Add(auditEntry);
                    // The audit list is copied into the journal, so each persisted journal holds a
                    // snapshot of the chunks finished so far.
                    journal = journal with { State = RepairTransactionState.ReadBackVerified, Audit = [.. audit] };
                    await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
                    progress?.Invoke(repaired, plan.Items.Count, item.Key);
                    continue;
                }
                byte[] data = await ResolveSourceAsync(item, cancellationToken).ConfigureAwait(false);
                // Hash returns uppercase hex and this is an exact string comparison, so
                // ExpectedSha256 must be uppercase hex as well. A lowercase value would fail even
                // for identical data.
                if (Hash(data) != item.ExpectedSha256) throw new InvalidDataException("Źródło naprawy " + item.Key + " zmieniło SHA-256 po analizie.");
                // The plan id is passed in "N" format, which is 32 hex digits without hyphens.
                await _integrity.RepairRemoteChunkAsync(item.Key, data, item.ExpectedSha256, item.ObservedRevision,
                    plan.PlanId.ToString("N"), cancellationToken).ConfigureAwait(false);
                // The chunk is read back after the write so that the recorded after-hash comes
                // from the stored copy, not from the local buffer.
                byte[] after = await _integrity.ReadVerifiedChunkAsync(item.Key, cancellationToken).ConfigureAwait(false);
                string afterHash = Hash(after);
                if (afterHash != item.ExpectedSha256) throw new InvalidDataException("Read-back naprawionego " + item.Key + " ma inny SHA-256.");
                repaired++;
                RepairAuditEntry entry = new(DateTimeOffset.UtcNow, _diskId, plan.PlanId, item.Key, item.Problem,
                    item.Source, item.ExpectedSha256, afterHash, "SUCCESS");
                audit.Add(entry);
                journal = journal with { State = RepairTransactionState.ReadBackVerified, Audit = [.. audit] };
                await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
                _log?.Invoke($"repair audit disk={_diskId} chunk={item.Key} source={item.Source} result=SUCCESS");
                progress?.Invoke(repaired, plan.Items.Count, item.Key);
            }
            // Completed is reached only after every item succeeds. An empty Items list goes
            // straight from InProgress to Completed with zero repaired.
            journal = journal with { State = RepairTransactionState.Completed, CompletedUtc = DateTimeOffset.UtcNow };
            await PersistAsync(path, journal, cancellationToken).ConfigureAwait(false);
            return new RepairExecutionReport(plan.PlanId, repaired, 0, audit);
        }
        catch (Exception ex)
        {
            // This also catches cancellation. The journal is written with CancellationToken.None
            // so that an already-cancelled token cannot stop the Failed state from being
            // persisted. The audit keeps the items that finished before the failure.
            journal = journal with { State = RepairTransactionState.Failed, Error = ex.Message, Audit = [.. audit] };
            await PersistAsync(path, journal, CancellationToken.None).ConfigureAwait(false);
            _log?.Invoke($"repair audit disk={_diskId} plan={plan.PlanId} result=FAILED error={ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Any unsupported combination, such as ProviderRevision without a SourceRevision, throws.
    /// Inside ExecuteRepairAsync that exception marks the journal Failed.
    /// </summary>
    private async ValueTask<byte[]> ResolveSourceAsync(RepairPlanItem item, CancellationToken ct) => item.Source switch
    {
        RepairSourceKind.VerifiedLocalClean when _cleanCache is not null =>
            await _cleanCache.TryReadVerifiedCleanAsync(item.Key, item.ExpectedSha256!, ct).ConfigureAwait(false) ??
            throw new InvalidDataException("Lokalna kopia CLEAN nie jest już dostępna."),
        RepairSourceKind.ProviderRevision when _revisions is not null && item.SourceRevision is not null =>
            await _revisions.ReadRevisionAsync(item.Key, item.SourceRevision, ct).ConfigureAwait(false),
        _ => throw new InvalidOperationException("Plan nie zawiera obsługiwanego źródła naprawy.")
    };

    /// <summary>
    /// The journal is written to a side file and then renamed over the real path, so the journal
    /// file is replaced by a fully written copy rather than overwritten in place. FileMode.Create
    /// truncates any stale .tmp file first.
    /// </summary>
    private static async ValueTask PersistAsync(string path, RepairJournal value, CancellationToken ct)
    {
        string temporary = path + ".tmp";
        await using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 4096, options: FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            await JsonSerializer.SerializeAsync(stream, value, Json, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            // FlushAsync only empties the stream buffer. Flush(true) additionally asks the OS to
            // write the data to disk before the rename happens.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Immutable record. Each state change creates a new copy through a with expression.
    /// </summary>
    private sealed record RepairJournal(Guid PlanId, Guid DiskId, RepairTransactionState State, DateTimeOffset StartedUtc,
        DateTimeOffset? CompletedUtc, IReadOnlyList<RepairPlanItem> Items, IReadOnlyList<RepairAuditEntry> Audit, string? Error = null);
}
