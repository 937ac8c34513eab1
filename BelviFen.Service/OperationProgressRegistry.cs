/*
 * Tracks long-running management operations in memory: Begin stores a Running progress record and
 * a paired cancellation source under a new id, and the work then replaces that immutable record
 * through `with` copies as it reports steps, integrity, recovery or export progress, or ends as
 * completed, failed, canceled or awaiting the user. Callers poll Get for the latest snapshot and
 * hand Token to the work so Cancel can signal it. Cancel only signals the token, and MarkCanceled
 * must be called separately to change the recorded state. Exceptions become user text and an error
 * code through ManagementErrorMapper.
 */
using System.Collections.Concurrent;
using BelviFen.Leasing;
using BelviFen.Management;
using BelviFen.Storage.Chunk;
using BelviFen.Recovery;

namespace BelviFen.Service;

public sealed class OperationProgressRegistry
{
    /// <summary>
    /// Keyed by operation id; nothing here ever removes an entry from either dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ManagementOperationProgress> _operations = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _cancellations = new();
    public ManagementOperationProgress Begin(string kind, Guid diskId, IReadOnlyList<string> steps)
    {
        // A new record starts at step 0 with the first step as its current label, or with a null
        // label when the step list is empty.
        var operation = new ManagementOperationProgress(Guid.NewGuid(), kind, diskId, ManagementOperationState.Running, 0, steps, steps.Count > 0 ? steps[0] : null, null, 0, 0, null, 0, 0, 0, 0, 0, null, 0, 0, null);
        _operations[operation.OperationId] = operation;
        _cancellations[operation.OperationId] = new CancellationTokenSource();
        return operation;
    }
    /// <summary>
    /// Throws for an unknown id, while the update methods below silently ignore unknown ids.
    /// </summary>
    public CancellationToken Token(Guid operationId) => _cancellations.TryGetValue(operationId, out var cancellation) ? cancellation.Token : throw new KeyNotFoundException("Nie znaleziono operacji management.");
    /// <summary>
    /// Returns false for an unknown id; on success it only signals the token, and the state stays
    /// Running.
    /// </summary>
    public bool Cancel(Guid operationId) { if (!_cancellations.TryGetValue(operationId, out var cancellation)) return false; cancellation.Cancel(); return true; }
    public void MarkCanceled(Guid operationId) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.Canceled, Message = "Operacja została anulowana." }; }
    public ManagementOperationProgress Get(Guid operationId) => _operations.TryGetValue(operationId, out var operation) ? operation : throw new KeyNotFoundException("Nie znaleziono operacji management.");
    public void Report(Guid operationId, string message)
    {
        if (!_operations.TryGetValue(operationId, out var operation)) return;
        // Finds the index of the step whose label equals the message exactly; when none matches,
        // FirstOrDefault yields a default tuple, so the index is 0.
        var index = operation.Steps.Select((step, i) => (step, i)).FirstOrDefault(item => string.Equals(item.step, message, StringComparison.Ordinal)).i;
        // Math.Max keeps the step from moving backwards: with steps [A, B, C] and CurrentStep 2, a
        // free-text message gives index 0, so the step stays 2 and only the message changes.
        _operations[operationId] = operation with { CurrentStep = Math.Max(operation.CurrentStep, index), Message = message };
    }
    /// <summary>
    /// Math.Max with 0 covers an empty step list, where Count - 1 would be -1.
    /// </summary>
    public void Complete(Guid operationId) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.Completed, CurrentStep = Math.Max(0, operation.Steps.Count - 1), Message = "Gotowe." }; }
    public void ReportIntegrity(Guid operationId, IntegrityScanProgress progress)
    {
        // Copies the live counters but leaves State and CurrentStep unchanged.
        if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { Message = progress.CurrentKey is null ? "Sprawdzanie integralności..." : "Sprawdzanie " + progress.CurrentKey, ChunksChecked = progress.ChunksChecked, ChunksTotal = progress.ChunksTotal, BytesChecked = progress.BytesChecked, BytesTotal = progress.BytesTotal, IntegrityErrors = progress.Errors };
    }
    /// <summary>
    /// The final error count is taken from the report's issue list, not from the last live counter.
    /// </summary>
    public void CompleteIntegrity(Guid operationId, IntegrityScanReport report) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.Completed, CurrentStep = Math.Max(0, operation.Steps.Count - 1), Message = report.Success ? "Integralność danych jest poprawna." : $"Wykryto problemy integralności: {report.Issues.Count}.", ChunksChecked = report.ChunksChecked, BytesChecked = report.BytesChecked, IntegrityErrors = report.Issues.Count, IntegrityReport = report }; }
    /// <summary>
    /// Recovery reuses the chunk counters to carry items done and items total.
    /// </summary>
    public void ReportRecovery(Guid operationId, int done, int total, string key) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { Message = "Przetwarzanie " + key, ChunksChecked = done, ChunksTotal = total }; }
    public void ReportExport(Guid operationId, VhdxExportProgress progress) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { Message = progress.CurrentKey is null ? "Eksportowanie..." : "Eksportowanie " + progress.CurrentKey, ChunksChecked = progress.ChunksProcessed, ChunksTotal = progress.ChunksTotal, BytesChecked = progress.LogicalBytesProcessed, BytesTotal = progress.LogicalBytesTotal, DownloadedBytes = progress.DownloadedBytes, SpeedBytesPerSecond = progress.BytesPerSecond, EstimatedRemaining = progress.EstimatedRemaining }; }
    public void CompleteRecovery(Guid operationId, string message) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.Completed, CurrentStep = Math.Max(0, operation.Steps.Count - 1), Message = message }; }
    /// <summary>
    /// Stores the dirty chunk and byte counts so the user can see what is still pending before
    /// deciding.
    /// </summary>
    public void AwaitingUser(Guid operationId, DisconnectResult result) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.AwaitingUser, Message = result.Message, DirtyChunks = result.DirtyChunks, DirtyBytes = result.DirtyBytes }; }
    /// <summary>
    /// Message gets the mapped user text, while TechnicalDetails keeps the exception type name and
    /// raw message.
    /// </summary>
    public void Fail(Guid operationId, Exception error) { if (_operations.TryGetValue(operationId, out var operation)) _operations[operationId] = operation with { State = ManagementOperationState.Failed, Message = ManagementErrorMapper.ToUserMessage(error, operation.Kind), TechnicalDetails = error.GetType().Name + ": " + error.Message, ErrorCode = ManagementErrorMapper.ToErrorCode(error) }; }
}

public static class ManagementErrorMapper
{
    /// <summary>
    /// Returns null for any exception other than the three listed types.
    /// </summary>
    public static string? ToErrorCode(Exception ex) => ex is RecoveryConflictException ? "RecoveryConflict" : ex is LeaseConflictException ? "LeaseConflict" : ex is LeaseOwnershipLostException ? "OwnershipLost" : null;
    /// <summary>
    /// Arms are tried in order, so the narrower lease case (no current lease and an IOException
    /// inside) must stay above the general lease case. The timeout text depends on whether the
    /// operation kind contains "Odłącz", ignoring case. Any unmatched exception falls back to its
    /// own message.
    /// </summary>
    public static string ToUserMessage(Exception ex, string? operationKind = null) => ex switch
    {
        ChunkStoreAuthenticationException => "Nie można połączyć się z Dropbox. Sprawdź konfigurację konta.",
        ChunkStoreNetworkException => "Nie można połączyć się z Dropbox. Sprawdź połączenie internetowe.",
        LeaseConflictException conflict when conflict.CurrentLease is null && conflict.InnerException is IOException => "Inna operacja BelviFen dla tego dysku nadal trwa na tym komputerze. Poczekaj na jej zakończenie i spróbuj ponownie.",
        LeaseConflictException => "Nie można podłączyć dysku w trybie zapisu. Dysk jest aktualnie używany przez inną instalację BelviFen.",
        LeaseOwnershipLostException => "Utracono wyłączne prawo zapisu do dysku. Dla ochrony danych zapisy zostały zatrzymane.",
        RecoveryConflictException => "Wykryto konflikt recovery. Lokalne dirty dane nie zostały wysłane ani usunięte.",
        TimeoutException when operationKind?.Contains("Odłącz", StringComparison.OrdinalIgnoreCase) == true => "Windows nie zakończył odłączania sesji iSCSI w wymaganym czasie.",
        TimeoutException => "Windows nie wykrył dysku w wymaganym czasie.",
        _ => ex.Message
    };
}
