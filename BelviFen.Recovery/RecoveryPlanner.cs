/*
 * Builds a repair plan by inspecting every allocated chunk's remote copy and picking a repair
 * source in a fixed priority. Corrupted unsynced local data blocks repair. A corrupted clean local
 * copy is rebuilt from a valid remote. An invalid remote is rebuilt from a verified clean local
 * copy, else from a provider revision with the expected SHA-256. Chunks with no source are
 * classified by inspection state and marked unrepairable.
 */
using System.Security.Cryptography;
using BelviFen.Storage.Chunk;

namespace BelviFen.Recovery;

public sealed class RecoveryPlanner : IRecoveryPlanner
{
    private readonly IIntegrityRecoveryStore _integrity;
    private readonly IVerifiedCleanChunkSource? _cleanCache;
    private readonly IProviderRevisionSource? _revisions;

    public RecoveryPlanner(IIntegrityRecoveryStore integrity, IVerifiedCleanChunkSource? cleanCache = null, IProviderRevisionSource? revisions = null)
    {
        _integrity = integrity;
        _cleanCache = cleanCache;
        _revisions = revisions;
    }

    public async ValueTask<RepairPlan> AnalyzeRepairAsync(Guid diskId, CancellationToken cancellationToken = default)
    {
        var chunks = await _integrity.ListAllocatedChunksAsync(cancellationToken).ConfigureAwait(false);
        var items = new List<RepairPlanItem>();
        foreach (var descriptor in chunks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var inspection = await _integrity.InspectChunkAsync(descriptor.Key, verifyPayload: true, cancellationToken).ConfigureAwait(false);
            // Local state is read only when the clean cache also implements
            // ILocalChunkRecoverySource; otherwise local is null and both local checks below are
            // skipped.
            var local = _cleanCache is ILocalChunkRecoverySource localSource
                ? await localSource.InspectLocalAsync(descriptor.Key, cancellationToken).ConfigureAwait(false)
                : null;
            // Corrupted unsynced local changes outrank every other case: the remote may be older,
            // so neither side is offered as a source.
            if (local?.State == LocalRecoveryChunkState.DirtyCorrupted)
            {
                items.Add(Item(descriptor, inspection, RecoveryProblemKind.DirtyLocalCorruption, RepairSourceKind.None, null, "Niezsynchronizowana lokalna wersja jest uszkodzona; remote może być starszy.", false));
                continue;
            }
            // A corrupted clean local copy whose remote is also invalid does not match here and
            // falls through to the remote-repair checks below.
            if (local?.State == LocalRecoveryChunkState.CleanCorrupted && inspection.State == IntegrityChunkState.Valid)
            {
                items.Add(Item(descriptor, inspection, RecoveryProblemKind.RepairableRemoteCopy, RepairSourceKind.VerifiedRemote, null, "Uszkodzony CLEAN cache można odtworzyć ze zweryfikowanej kopii remote.", true)); continue;
            }
            if (inspection.State == IntegrityChunkState.Valid) continue;
            // A null result means no clean copy verified against the expected SHA-256, so the
            // search moves on to provider revisions.
            if (_cleanCache is not null && await _cleanCache.TryReadVerifiedCleanAsync(descriptor.Key, descriptor.Sha256, cancellationToken).ConfigureAwait(false) is not null)
            {
                items.Add(Item(descriptor, inspection, RecoveryProblemKind.RepairableCleanCache, RepairSourceKind.VerifiedLocalClean, null, "Zdalny obiekt można odbudować ze zweryfikowanej lokalnej kopii CLEAN.", true));
                continue;
            }
            if (_revisions is not null)
            {
                var revisions = await _revisions.ListRevisionsAsync(descriptor.Key, cancellationToken).ConfigureAwait(false);
                var restored = false;
                foreach (var revision in revisions)
                {
                    // Size is checked from the listing before any download, so only same-size
                    // restorable revisions are read; the first hash match wins and later revisions
                    // are not read.
                    if (!revision.IsRestorable || revision.Size != descriptor.Size) continue;
                    var data = await _revisions.ReadRevisionAsync(descriptor.Key, revision.Revision, cancellationToken).ConfigureAwait(false);
                    // Hash yields uppercase hex and string inequality is ordinal, so
                    // descriptor.Sha256 must use the same form to match.
                    if (Hash(data) != descriptor.Sha256) continue;
                    items.Add(Item(descriptor, inspection, RecoveryProblemKind.RepairableProviderRevision, RepairSourceKind.ProviderRevision, revision.Revision, "Znaleziono wcześniejszą revision providera o oczekiwanym SHA-256.", true));
                    restored = true;
                    break;
                }
                if (restored) continue;
            }
            // A conflict maps to RevisionConflict only when an observed revision exists; a
            // conflict without one, and any other state, becomes MetadataConflict.
            var problem = inspection.State switch { IntegrityChunkState.MissingUnexpectedly => RecoveryProblemKind.MissingUnrecoverable, IntegrityChunkState.Corrupted => RecoveryProblemKind.CorruptedUnrecoverable, IntegrityChunkState.Conflict when inspection.ObservedRevision is not null => RecoveryProblemKind.RevisionConflict, _ => RecoveryProblemKind.MetadataConflict };
            items.Add(Item(descriptor, inspection, problem, RepairSourceKind.None, null, "Nie znaleziono zweryfikowanego źródła odpowiadającego oczekiwanemu SHA-256.", false));
        }
        // Each call gets a fresh plan id and UTC timestamp, and items keep the order in which the
        // store listed the chunks.
        return new RepairPlan(Guid.NewGuid(), diskId, DateTimeOffset.UtcNow, items);
    }
    private static RepairPlanItem Item(IntegrityChunkDescriptor descriptor, IntegrityChunkInspection inspection, RecoveryProblemKind problem, RepairSourceKind source, string? sourceRevision, string description, bool repairable) => new(descriptor.Key, descriptor.ChunkIndex, problem, source, descriptor.Sha256, inspection.ObservedRevision, sourceRevision, description, repairable);
    private static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data));
}
