/*
 * Wraps an inner chunk store and keeps, for each key that IsBlock accepts, a JSON metadata object
 * holding the payload's SHA-256, size, remote revision and a generation counter, each guarded by
 * its own checksum. Reads of protected blocks are checked against that metadata, and writes commit
 * new metadata after the payload lands. OpenAsync sets the starting protection and health state
 * from the format and status objects. ScanAsync builds metadata for a new disk (Initialize),
 * compares sizes and revisions without downloading payloads (Quick), or downloads and hashes every
 * block (otherwise), then rewrites the counters and status. Protection and health are shared by
 * every operation: any failure raised through Failure marks the disk Critical and puts active
 * protection into Error, which blocks writes until a clean scan.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
namespace BelviFen.Storage.Chunk;

/// <summary>Integrity wrapper over any ChunkStore, requiring no hash or version support from S3/B2 providers.</summary>
public sealed class IntegrityChunkStore : IRevisionedChunkStore, IRevisionMetadataStore, IIntegrityChunkStore, IIntegrityRecoveryStore
{
    /// <summary>
    /// Part of every format, status and metadata checksum, and checked on each read, so a document
    /// written with another version fails validation.
    /// </summary>
    private const int FormatVersion = 1;
    private const string FormatKey = "integrity/format.json";
    private const string StatusKey = "integrity/status.json";
    /// <summary>
    /// Only keys under this prefix that also end in ".blk" are protected; every other key passes
    /// straight through to the inner store.
    /// </summary>
    private const string BlocksPrefix = "blocks/";
    private const string MetadataPrefix = "integrity/blocks/";
    /// <summary>
    /// _revisioned and _revisionMetadata are null when the inner store lacks those interfaces,
    /// which turns off CAS writes, revision checks and payload-free inspection.
    /// </summary>
    private readonly IChunkStore _inner; private readonly IRevisionedChunkStore? _revisioned; private readonly IRevisionMetadataStore? _revisionMetadata; private readonly Guid _diskId; private readonly Action<string>? _log;
    /// <summary>
    /// Volatile because scans, reads and Failure change these from concurrent calls without taking
    /// a lock.
    /// </summary>
    private volatile IntegrityProtectionState _protection = IntegrityProtectionState.NotInitialized; private volatile DiskHealthState _health = DiskHealthState.Unknown;
    /// <summary>
    /// Counters reloaded from the status object and overwritten at the end of each scan; protected
    /// reads also bump _verified and _corrupted in between.
    /// </summary>
    private int _allocated,_verified,_corrupted,_missing; private DateTimeOffset? _lastQuick,_lastFull; private string? _lastError;
    /// <summary>
    /// Serializes metadata commits inside this instance only; writers in other processes are held
    /// off by the CAS calls in CommitMetadataAsync.
    /// </summary>
    private readonly SemaphoreSlim _metadataGate=new(1,1);
    /// <summary>
    /// Private so that callers go through OpenAsync, which sets the protection state from the
    /// stored format before the store is used.
    /// </summary>
    private IntegrityChunkStore(IChunkStore inner,Guid diskId,Action<string>? log){_inner=inner;_revisioned=inner as IRevisionedChunkStore;_revisionMetadata=inner as IRevisionMetadataStore;_diskId=diskId;_log=log;}
    /// <summary>
    /// A missing format object means NotInitialized/Unknown, and blocks then behave like plain
    /// keys. A valid format gives Active/Healthy, then the status object is loaded if present. Any
    /// other read or parse error is recorded as critical and rethrown, so no store is returned. If
    /// the format is bad, protection stays NotInitialized; if only the status is bad, protection
    /// becomes Error.
    /// </summary>
    public static async ValueTask<IntegrityChunkStore> OpenAsync(IChunkStore inner,Guid diskId,Action<string>? log=null,CancellationToken cancellationToken=default){var store=new IntegrityChunkStore(inner,diskId,log);try{var formatBytes=await inner.ReadAsync(FormatKey,cancellationToken);store.ValidateFormat(formatBytes);store._protection=IntegrityProtectionState.Active;store._health=DiskHealthState.Healthy;try{var statusBytes=await inner.ReadAsync(StatusKey,cancellationToken);store.LoadStatus(statusBytes);}catch(ChunkNotFoundException){}}catch(ChunkNotFoundException){store._protection=IntegrityProtectionState.NotInitialized;store._health=DiskHealthState.Unknown;}catch(OperationCanceledException){throw;}catch(Exception ex){store.RecordCritical($"Integrity metadata corruption: {ex.Message}");throw;}return store;}
    /// <summary>
    /// Each field is read separately, so a snapshot taken while a scan runs may mix values from
    /// before and after it.
    /// </summary>
    public IntegrityRuntimeStatus GetIntegrityStatus()=>new(_protection,_health,Volatile.Read(ref _allocated),Volatile.Read(ref _verified),Volatile.Read(ref _corrupted),Volatile.Read(ref _missing),_lastQuick,_lastFull,_lastError);
    public bool SupportsRevisionedOperations=>_revisioned is not null;
    /// <summary>
    /// Builds the recovery catalog from the metadata listing, not the block listing, so a block
    /// without metadata is left out. Each metadata object that cannot be read or parsed stops the
    /// whole call. The result is sorted by the index parsed from the hex file name.
    /// </summary>
    public async ValueTask<IReadOnlyList<IntegrityChunkDescriptor>> ListAllocatedChunksAsync(CancellationToken cancellationToken=default){if(!IsProtectionEnabled)throw new ChunkStoreIntegrityException("Ochrona integralności nie jest zainicjalizowana; katalog recovery nie jest wiarygodny.");var result=new List<IntegrityChunkDescriptor>();await foreach(var key in _inner.ListAsync(MetadataPrefix,cancellationToken).ConfigureAwait(false)){if(!key.EndsWith(".json",StringComparison.Ordinal))continue;var blockKey=BlockKey(key);var meta=await TryReadMetadataAsync(blockKey,cancellationToken).ConfigureAwait(false);if(meta is null)throw Failure(blockKey,IntegrityChunkState.Conflict,"Nie można odczytać oczekiwanych integrity metadata.");result.Add(ToDescriptor(meta.Value.Document));}return [.. result.OrderBy(item=>item.ChunkIndex)];}
    /// <summary>
    /// With verifyPayload false and payload-free metadata available, only size and revision are
    /// compared, and a stored null revision has to match exactly. Otherwise the payload is
    /// downloaded and hashed, and the revision is checked only when one was stored. Mismatches are
    /// returned as a state rather than thrown, so health changes only when metadata is missing or
    /// unreadable.
    /// </summary>
    public async ValueTask<IntegrityChunkInspection> InspectChunkAsync(string key,bool verifyPayload,CancellationToken cancellationToken=default){var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(meta is null)throw Failure(key,IntegrityChunkState.Conflict,"Chunk nie ma integrity metadata.");var descriptor=ToDescriptor(meta.Value.Document);try{if(!verifyPayload&&_revisionMetadata is not null){var remote=await _revisionMetadata.GetRevisionMetadataAsync(key,cancellationToken).ConfigureAwait(false);var state=remote.Size==descriptor.Size&&string.Equals(remote.Revision,descriptor.RemoteRevision,StringComparison.Ordinal)?IntegrityChunkState.Valid:IntegrityChunkState.Conflict;return new IntegrityChunkInspection(descriptor,state,true,remote.Revision,null,state==IntegrityChunkState.Valid?null:"Remote revision lub długość nie odpowiada integrity metadata.");}var chunk=await ReadRawRevisionedAsync(key,cancellationToken).ConfigureAwait(false);var actual=Hex(SHA256.HashData(chunk.Data));var valid=chunk.Data.Length==descriptor.Size&&string.Equals(actual,descriptor.Sha256,StringComparison.OrdinalIgnoreCase)&&(descriptor.RemoteRevision is null||string.Equals(descriptor.RemoteRevision,chunk.Metadata.Revision,StringComparison.Ordinal));return new IntegrityChunkInspection(descriptor,valid?IntegrityChunkState.Valid:IntegrityChunkState.Corrupted,true,chunk.Metadata.Revision,actual,valid?null:"Payload, długość lub revision chunka nie odpowiada integrity metadata.");}catch(ChunkNotFoundException){return new IntegrityChunkInspection(descriptor,IntegrityChunkState.MissingUnexpectedly,false,null,null,"Brakuje zdalnego chunka oczekiwanego przez integrity metadata.");}}
    /// <summary>
    /// Same path as ReadAsync, so the payload is verified only for block keys while protection is
    /// enabled.
    /// </summary>
    public ValueTask<byte[]> ReadVerifiedChunkAsync(string key,CancellationToken cancellationToken=default)=>ReadAsync(key,cancellationToken);
    /// <summary>
    /// The data is accepted only if its hash and length match the stored metadata and the caller's
    /// expected hash matches it too. The old metadata bytes are copied to a backup keyed by
    /// transactionId first; a conflict there keeps the first backup when the same transaction is
    /// retried. The upload is a create when observedRevision is null and a CAS write otherwise. The
    /// result is then read back and must match hash, size and the uploaded revision before metadata
    /// is committed with generation + 1. Unlike writes, there is no EnsureProtectionWritable check,
    /// so repair also runs while protection is in Error.
    /// </summary>
    public async ValueTask<RevisionedChunkMetadata> RepairRemoteChunkAsync(string key,ReadOnlyMemory<byte> verifiedData,string expectedSha256,string? observedRevision,string transactionId,CancellationToken cancellationToken=default){EnsureRevisioned();var metaObject=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(metaObject is null)throw Failure(key,IntegrityChunkState.Conflict,"Naprawa jest zabroniona: brak integrity metadata.");var expected=metaObject.Value.Document;var actual=Hex(SHA256.HashData(verifiedData.Span));if(!string.Equals(expected.Sha256,expectedSha256,StringComparison.OrdinalIgnoreCase)||!string.Equals(actual,expected.Sha256,StringComparison.OrdinalIgnoreCase)||verifiedData.Length!=expected.Size)throw new ChunkStoreIntegrityException($"Naprawa '{key}' odrzucona: źródło nie odpowiada oczekiwanemu SHA-256/długości.");var backupKey=$"integrity/repair-backups/{transactionId}/{Path.GetFileName(MetadataKey(key))}";try{await _revisioned!.CreateIfAbsentAsync(backupKey,metaObject.Value.Object.Data,cancellationToken).ConfigureAwait(false);}catch(RemoteWriteConflictException){}RevisionedChunkMetadata uploaded;if(observedRevision is null)uploaded=await _revisioned!.CreateIfAbsentAsync(key,verifiedData,cancellationToken).ConfigureAwait(false);else uploaded=await _revisioned!.WriteIfRevisionAsync(key,verifiedData,observedRevision,cancellationToken).ConfigureAwait(false);var readBack=await _revisioned!.ReadRevisionedAsync(key,cancellationToken).ConfigureAwait(false);var verifiedReadBackHash=Hex(SHA256.HashData(readBack.Data));if(readBack.Data.Length!=expected.Size||!string.Equals(verifiedReadBackHash,expected.Sha256,StringComparison.OrdinalIgnoreCase)||!string.Equals(readBack.Metadata.Revision,uploaded.Revision,StringComparison.Ordinal))throw new ChunkStoreIntegrityException($"Naprawa '{key}' nie przeszła obowiązkowej weryfikacji read-back.");await CommitMetadataAsync(key,readBack.Data,readBack.Metadata.Revision,metaObject,cancellationToken).ConfigureAwait(false);_log?.Invoke($"repair verified disk={_diskId} chunk={key} sha256={expected.Sha256} revision={readBack.Metadata.Revision} transaction={transactionId}");return readBack.Metadata;}
    /// <summary>
    /// For protected blocks, existence has to agree with metadata; see ProtectedExistsAsync.
    /// </summary>
    public ValueTask<bool> ExistsAsync(string key,CancellationToken cancellationToken=default)=>IsBlock(key)&&IsProtectionEnabled?ProtectedExistsAsync(key,cancellationToken):_inner.ExistsAsync(key,cancellationToken);
    public async ValueTask<byte[]> ReadAsync(string key,CancellationToken cancellationToken=default)=>(await ReadCoreAsync(key,cancellationToken).ConfigureAwait(false)).Data;
    /// <summary>
    /// Requires revision support even though ReadCoreAsync could fall back to a plain read.
    /// </summary>
    public async ValueTask<RevisionedChunkObject> ReadRevisionedAsync(string key,CancellationToken cancellationToken=default){if(_revisioned is null)throw new NotSupportedException("Provider nie obsługuje revisioned reads.");return await ReadCoreAsync(key,cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// For a protected block, a size or revision that differs from the metadata throws and marks
    /// the disk Critical instead of returning the remote values.
    /// </summary>
    public async ValueTask<RevisionedChunkMetadata> GetRevisionMetadataAsync(string key,CancellationToken cancellationToken=default){if(_revisionMetadata is null)throw new NotSupportedException("Provider nie obsługuje odczytu metadata bez payloadu.");var current=await _revisionMetadata.GetRevisionMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(IsBlock(key)&&IsProtectionEnabled){var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(meta is null)throw Failure(key,IntegrityChunkState.Conflict,"Chunk istnieje bez integrity metadata.");if(current.Size!=meta.Value.Document.Size||!string.Equals(current.Revision,meta.Value.Document.RemoteRevision,StringComparison.Ordinal))throw Failure(key,IntegrityChunkState.Conflict,"Remote revision/size chunka nie zgadza się z integrity metadata.",meta.Value.Document);}return current;}
    /// <summary>
    /// Old metadata is read before the payload write so its revision can serve as the CAS base for
    /// the commit. Without revision support the revision is null and later reads skip the revision
    /// check. With it, the whole object is downloaded again only to learn the new revision.
    /// </summary>
    public async ValueTask WriteAsync(string key,ReadOnlyMemory<byte> data,CancellationToken cancellationToken=default){if(!IsBlock(key)||!IsProtectionEnabled){await _inner.WriteAsync(key,data,cancellationToken).ConfigureAwait(false);return;}EnsureProtectionWritable(key);var old=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);await _inner.WriteAsync(key,data,cancellationToken).ConfigureAwait(false);var revision=_revisioned is null?null:(await _revisioned.ReadRevisionedAsync(key,cancellationToken).ConfigureAwait(false)).Metadata.Revision;await CommitMetadataAsync(key,data,revision,old,cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// A create conflict counts as success only when the existing payload hashes to the same bytes,
    /// which makes a retried create idempotent. Any other conflict is rethrown and no metadata is
    /// committed.
    /// </summary>
    public async ValueTask<RevisionedChunkMetadata> CreateIfAbsentAsync(string key,ReadOnlyMemory<byte> data,CancellationToken cancellationToken=default){EnsureRevisioned();if(!IsBlock(key)||!IsProtectionEnabled)return await _revisioned!.CreateIfAbsentAsync(key,data,cancellationToken).ConfigureAwait(false);EnsureProtectionWritable(key);var old=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);RevisionedChunkMetadata uploaded;try{uploaded=await _revisioned!.CreateIfAbsentAsync(key,data,cancellationToken).ConfigureAwait(false);}catch(RemoteWriteConflictException){var existing=await _revisioned!.ReadRevisionedAsync(key,cancellationToken).ConfigureAwait(false);if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(data.Span),SHA256.HashData(existing.Data)))throw;uploaded=existing.Metadata;}await CommitMetadataAsync(key,data,uploaded.Revision,old,cancellationToken).ConfigureAwait(false);return uploaded;}
    /// <summary>
    /// Refuses the write before uploading when existing metadata records a revision other than the
    /// one the caller expects. A CAS conflict is then handled like in CreateIfAbsentAsync.
    /// </summary>
    public async ValueTask<RevisionedChunkMetadata> WriteIfRevisionAsync(string key,ReadOnlyMemory<byte> data,string expectedRevision,CancellationToken cancellationToken=default){EnsureRevisioned();if(!IsBlock(key)||!IsProtectionEnabled)return await _revisioned!.WriteIfRevisionAsync(key,data,expectedRevision,cancellationToken).ConfigureAwait(false);EnsureProtectionWritable(key);var old=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(old is not null&&!string.Equals(old.Value.Document.RemoteRevision,expectedRevision,StringComparison.Ordinal))throw Failure(key,IntegrityChunkState.Conflict,"Integrity metadata revision nie odpowiada revision oczekiwanej przez cache.",old.Value.Document);RevisionedChunkMetadata uploaded;try{uploaded=await _revisioned!.WriteIfRevisionAsync(key,data,expectedRevision,cancellationToken).ConfigureAwait(false);}catch(RemoteWriteConflictException){var existing=await _revisioned!.ReadRevisionedAsync(key,cancellationToken).ConfigureAwait(false);if(!CryptographicOperations.FixedTimeEquals(SHA256.HashData(data.Span),SHA256.HashData(existing.Data)))throw;uploaded=existing.Metadata;}await CommitMetadataAsync(key,data,uploaded.Revision,old,cancellationToken).ConfigureAwait(false);return uploaded;}
    /// <summary>
    /// The payload is deleted first; metadata is removed only while protection is enabled, so a
    /// failure between the two leaves metadata whose chunk is missing.
    /// </summary>
    public async ValueTask DeleteAsync(string key,CancellationToken cancellationToken=default){await _inner.DeleteAsync(key,cancellationToken).ConfigureAwait(false);if(IsBlock(key)&&IsProtectionEnabled)await _inner.DeleteAsync(MetadataKey(key),cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// The metadata delete is conditional on the metadata object's own revision, not on the chunk's
    /// expectedRevision.
    /// </summary>
    public async ValueTask DeleteIfRevisionAsync(string key,string expectedRevision,CancellationToken cancellationToken=default){EnsureRevisioned();await _revisioned!.DeleteIfRevisionAsync(key,expectedRevision,cancellationToken).ConfigureAwait(false);if(IsBlock(key)&&IsProtectionEnabled){var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(meta!=null)await _revisioned.DeleteIfRevisionAsync(MetadataKey(key),meta.Value.Object.Metadata.Revision,cancellationToken).ConfigureAwait(false);}}
    /// <summary>
    /// Not filtered, so listings under "integrity/" return metadata, format and status keys too.
    /// </summary>
    public IAsyncEnumerable<string> ListAsync(string prefix,CancellationToken cancellationToken=default)=>_inner.ListAsync(prefix,cancellationToken);
    /// <summary>
    /// Health stays Verifying for the whole scan, and _log records the start and end.
    /// </summary>
    public async ValueTask<IntegrityScanReport> ScanAsync(IntegrityScanMode mode,Action<IntegrityScanProgress>? progress=null,CancellationToken cancellationToken=default){var started=DateTimeOffset.UtcNow;var healthBefore=_health;_health=DiskHealthState.Verifying;_log?.Invoke($"Integrity scan start disk={_diskId} mode={mode}");
    // A scan that ends early (cancelled, or a listing or write failed) puts back the health it found,
    // unless a chunk failure has already marked it Critical.
    try{
    // Ordinal sets, because keys are compared byte-for-byte with the metadata mapping.
    var blocks=new HashSet<string>(StringComparer.Ordinal);
    // Keys under "blocks/" that do not end in ".blk" are not scanned at all.
    await foreach(var key in _inner.ListAsync(BlocksPrefix,cancellationToken).ConfigureAwait(false)){if(IsBlock(key))blocks.Add(key);}
    var metadata=new HashSet<string>(StringComparer.Ordinal);
    // Maps each metadata key back to its block key, e.g.
    // "integrity/blocks/000000000000002a.blk.json" gives "blocks/000000000000002a.blk".
    await foreach(var key in _inner.ListAsync(MetadataPrefix,cancellationToken).ConfigureAwait(false)){if(key.EndsWith(".json",StringComparison.Ordinal))metadata.Add(BlockKey(key));}
    // The union visits chunks that have no metadata and metadata whose chunk is gone; sorting
    // makes the visiting and reporting order stable.
    var keys=blocks.Union(metadata,StringComparer.Ordinal).OrderBy(key=>key,StringComparer.Ordinal).ToArray();
    long expectedBytes=0;
    // Total used only for progress. A size that cannot be read adds zero here, and the same key is
    // reported as an issue in the main loop.
    foreach(var key in blocks){try{var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);expectedBytes+=meta?.Document.Size??0;}catch{}}
    var issues=new List<IntegrityIssue>();int chunks=0;long actualBytes=0;
    // Initialize needs the chunk to exist, then rehashes it and commits fresh metadata with
    // generation old + 1, so re-initializing also repairs metadata. Quick needs both sides and,
    // when available, a matching remote size and revision, and counts the stored size. Every other
    // mode goes through ReadProtectedAsync with a full hash check. Integrity failures keep their
    // state; any other exception except cancellation is recorded as Conflict and the scan moves
    // on.
    foreach(var key in keys){cancellationToken.ThrowIfCancellationRequested();try{if(mode==IntegrityScanMode.Initialize){if(!blocks.Contains(key))throw Failure(key,IntegrityChunkState.MissingUnexpectedly,"Metadata istnieje, ale chunk nie istnieje.");var chunk=await ReadRawRevisionedAsync(key,cancellationToken).ConfigureAwait(false);var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);await CommitMetadataAsync(key,chunk.Data,chunk.Metadata.Revision,meta,cancellationToken).ConfigureAwait(false);actualBytes+=chunk.Data.Length;}else if(mode==IntegrityScanMode.Quick){var meta=await TryReadMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(meta is null)throw Failure(key,IntegrityChunkState.Conflict,"Chunk istnieje bez integrity metadata.");if(!blocks.Contains(key))throw Failure(key,IntegrityChunkState.MissingUnexpectedly,"Integrity metadata oczekuje chunka, którego brakuje.",meta.Value.Document);if(_revisionMetadata!=null){var remote=await _revisionMetadata.GetRevisionMetadataAsync(key,cancellationToken).ConfigureAwait(false);if(remote.Size!=meta.Value.Document.Size||!string.Equals(remote.Revision,meta.Value.Document.RemoteRevision,StringComparison.Ordinal))throw Failure(key,IntegrityChunkState.Conflict,"Szybki test wykrył inną remote revision lub długość chunka.",meta.Value.Document);}actualBytes+=meta.Value.Document.Size;}else{var chunk=await ReadProtectedAsync(key,cancellationToken).ConfigureAwait(false);actualBytes+=chunk.Data.Length;}}catch(ChunkIntegrityFailureException ex){issues.Add(new IntegrityIssue(ex.Key,ex.State,ex.Message,ex.ExpectedHash,ex.ActualHash,ex.RemoteRevision));}catch(Exception ex) when(ex is not OperationCanceledException){issues.Add(new IntegrityIssue(key,IntegrityChunkState.Conflict,ex.Message,null,null,null));}
        // Progress is reported after every key, failed ones included, so the count always reaches
        // keys.Length.
        chunks++;progress?.Invoke(new IntegrityScanProgress(chunks,keys.Length,actualBytes,expectedBytes,issues.Count,key));}
    // The format object is written only after an Initialize scan with no issues. A clean scan of
    // an enabled disk also clears an Error state back to Active.
    if(mode==IntegrityScanMode.Initialize&&issues.Count==0){await WriteFormatAsync(cancellationToken).ConfigureAwait(false);_protection=IntegrityProtectionState.Active;}else if(issues.Count==0&&IsProtectionEnabled)_protection=IntegrityProtectionState.Active;
    var corruptedCount=issues.Count(issue=>issue.State==IntegrityChunkState.Corrupted);
    var missingCount=issues.Count(issue=>issue.State==IntegrityChunkState.MissingUnexpectedly);
    // Everything that is neither Corrupted nor MissingUnexpectedly, that is Conflict issues and
    // unexpected exceptions.
    var unreadableCount=issues.Count-corruptedCount-missingCount;
    // These totals replace the counts built up by earlier reads. Example: 10 keys with 2 issues
    // give allocated 10 and verified 8, and health Critical. With no issues, health is Healthy
    // only when protection is Active, for example Quick on an uninitialized disk gives Unknown.
    _allocated=keys.Length;_verified=chunks-issues.Count;_corrupted=corruptedCount;_missing=missingCount;if(mode==IntegrityScanMode.Quick)_lastQuick=DateTimeOffset.UtcNow;else _lastFull=DateTimeOffset.UtcNow;_health=issues.Count==0?(_protection==IntegrityProtectionState.Active?DiskHealthState.Healthy:DiskHealthState.Unknown):DiskHealthState.Critical;_lastError=issues.FirstOrDefault()?.Message;
    // The status is persisted before the report is built, so a failed status write discards the
    // report and restores the earlier health.
    await WriteStatusAsync(cancellationToken).ConfigureAwait(false);var report=new IntegrityScanReport(mode,issues.Count==0,chunks,actualBytes,corruptedCount,missingCount,unreadableCount,DateTimeOffset.UtcNow-started,DateTimeOffset.UtcNow,issues);_log?.Invoke($"Integrity scan end disk={_diskId} mode={mode} chunks={chunks} bytes={actualBytes} errors={issues.Count}");return report;}
    catch{if(_health==DiskHealthState.Verifying)_health=healthBefore;throw;}}
    /// <summary>
    /// The gate is disposed first, so a metadata commit still waiting on it would fail.
    /// </summary>
    public async ValueTask DisposeAsync(){_metadataGate.Dispose();await _inner.DisposeAsync().ConfigureAwait(false);}
    /// <summary>
    /// Both sides are read: metadata without a chunk throws MissingUnexpectedly and a chunk without
    /// metadata throws Conflict; only agreement returns a result.
    /// </summary>
    private async ValueTask<bool> ProtectedExistsAsync(string key,CancellationToken ct){var meta=await TryReadMetadataAsync(key,ct).ConfigureAwait(false);var exists=await _inner.ExistsAsync(key,ct).ConfigureAwait(false);if(meta is not null&&!exists)throw Failure(key,IntegrityChunkState.MissingUnexpectedly,"Integrity metadata oczekuje chunka, którego brakuje.",meta.Value.Document);if(meta is null&&exists)throw Failure(key,IntegrityChunkState.Conflict,"Chunk istnieje bez integrity metadata.");return exists;}
    private async ValueTask<RevisionedChunkObject> ReadCoreAsync(string key,CancellationToken ct){if(!IsBlock(key)||!IsProtectionEnabled)return await ReadRawRevisionedAsync(key,ct).ConfigureAwait(false);return await ReadProtectedAsync(key,ct).ConfigureAwait(false);}
    /// <summary>
    /// Error still counts as enabled, so reads stay verified after a failure even though writes are
    /// blocked.
    /// </summary>
    private bool IsProtectionEnabled=>_protection!=IntegrityProtectionState.NotInitialized;
    private void EnsureProtectionWritable(string key)
    {
        // Only Error blocks writes; NotInitialized writes go straight through without metadata.
        if(_protection==IntegrityProtectionState.Error)
            throw new ChunkStoreIntegrityException($"Zapis chunka '{key}' jest zablokowany, ponieważ ochrona integralności dysku jest w stanie Error.");
    }
    private async ValueTask<RevisionedChunkObject> ReadProtectedAsync(string key,CancellationToken ct)
    {
        // Checks run in this order: metadata present, chunk present, size and hash, then revision.
        var meta=await TryReadMetadataAsync(key,ct).ConfigureAwait(false);
        // Without metadata, the raw read is a probe: an absent chunk surfaces as
        // ChunkNotFoundException, and a present one becomes a Conflict.
        if(meta is null){try{await ReadRawRevisionedAsync(key,ct).ConfigureAwait(false);}catch(ChunkNotFoundException){throw;}throw Failure(key,IntegrityChunkState.Conflict,"Chunk istnieje bez integrity metadata.");}
        RevisionedChunkObject chunk;
        try{chunk=await ReadRawRevisionedAsync(key,ct).ConfigureAwait(false);}
        catch(ChunkNotFoundException ex){throw Failure(key,IntegrityChunkState.MissingUnexpectedly,"Brakuje chunka oczekiwanego przez integrity metadata.",meta.Value.Document,inner:ex);}
        var hash=Hex(SHA256.HashData(chunk.Data));
        // A length or hash mismatch is the only case that counts as Corrupted and bumps
        // _corrupted.
        if(chunk.Data.Length!=meta.Value.Document.Size||!string.Equals(hash,meta.Value.Document.Sha256,StringComparison.OrdinalIgnoreCase))
        {Interlocked.Increment(ref _corrupted);throw Failure(key,IntegrityChunkState.Corrupted,"SHA-256 pobranego chunka nie zgadza się z integrity metadata.",meta.Value.Document,hash);}
        // Checked after the hash, so a chunk with correct content but a different revision is a
        // Conflict, not Corrupted. A null stored revision skips the check.
        if(meta.Value.Document.RemoteRevision is not null&&!string.Equals(meta.Value.Document.RemoteRevision,chunk.Metadata.Revision,StringComparison.Ordinal))throw Failure(key,IntegrityChunkState.Conflict,"Remote revision chunka nie zgadza się z integrity metadata.",meta.Value.Document,hash);
        Interlocked.Increment(ref _verified);return chunk;
    }
    /// <summary>
    /// Without revision support, the plain bytes are wrapped in metadata built from their length
    /// and fixed values.
    /// </summary>
    private async ValueTask<RevisionedChunkObject> ReadRawRevisionedAsync(string key,CancellationToken ct){if(_revisioned is not null)return await _revisioned.ReadRevisionedAsync(key,ct).ConfigureAwait(false);var bytes=await _inner.ReadAsync(key,ct).ConfigureAwait(false);return new RevisionedChunkObject(bytes,new RevisionedChunkMetadata("local",DateTimeOffset.MinValue,bytes.LongLength,null));}
    private async ValueTask CommitMetadataAsync(string key,ReadOnlyMemory<byte> data,string? remoteRevision,MetadataObject? old,CancellationToken ct)
    {
        // Taken before computing the generation, so two commits in this process cannot both build
        // on the same old document.
        await _metadataGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The first commit for a key gets generation 1 and later ones add one, e.g. 3 becomes
            // 4; checked arithmetic throws rather than wrap at long.MaxValue.
            var generation=checked((old?.Document.Generation??0)+1);
            var doc=CreateMetadata(key,data.Length,Hex(SHA256.HashData(data.Span)),remoteRevision,generation,DateTimeOffset.UtcNow);
            var bytes=JsonSerializer.SerializeToUtf8Bytes(doc,JsonOptions);
            // Without revision support, metadata is overwritten unconditionally.
            if(_revisioned is null)
            {
                await _inner.WriteAsync(MetadataKey(key),bytes,ct).ConfigureAwait(false);
            }
            else if(old is null)
            {
                // No metadata was seen before the payload write, so it is created only if still
                // absent.
                try{await _revisioned.CreateIfAbsentAsync(MetadataKey(key),bytes,ct).ConfigureAwait(false);}
                catch(RemoteWriteConflictException)
                {
                    var current=await TryReadMetadataAsync(key,ct).ConfigureAwait(false);
                    // After a lost create race, our document overwrites the other one only if it
                    // still exists and its generation is not newer. Example: both sides computed
                    // generation 1, and 1 > 1 is false, so we overwrite.
                    if(current is null||current.Value.Document.Generation>generation)throw;
                    await _revisioned.WriteIfRevisionAsync(MetadataKey(key),bytes,current.Value.Object.Metadata.Revision,ct).ConfigureAwait(false);
                }
            }
            else
            {
                // A CAS write based on the metadata revision read before the payload write; if
                // another writer changed it meanwhile, the inner store's conditional write decides
                // the outcome.
                await _revisioned.WriteIfRevisionAsync(MetadataKey(key),bytes,old.Value.Object.Metadata.Revision,ct).ConfigureAwait(false);
            }
            // Raises the allocated count to at least one after a commit; a full count comes only
            // from scans and the status object.
            _allocated=Math.Max(_allocated,1);
        }
        finally{_metadataGate.Release();}
    }
    /// <summary>
    /// Missing metadata returns null. Bad JSON or failed validation becomes a Conflict through
    /// Failure, which also marks the disk Critical. Other read errors propagate unchanged.
    /// </summary>
    private async ValueTask<MetadataObject?> TryReadMetadataAsync(string key,CancellationToken ct){try{var raw=await ReadRawRevisionedAsync(MetadataKey(key),ct).ConfigureAwait(false);var doc=JsonSerializer.Deserialize<ChunkIntegrityDocument>(raw.Data,JsonOptions)??throw new InvalidDataException("Integrity metadata jest pusta.");ValidateMetadata(doc,key);return new MetadataObject(doc,raw);}catch(ChunkNotFoundException){return null;}catch(Exception ex) when(ex is JsonException or InvalidDataException){throw Failure(key,IntegrityChunkState.Conflict,$"Integrity metadata jest uszkodzona: {ex.Message}",null,null,ex);}}
    /// <summary>
    /// The checksum covers the version, the disk id in "D" format and the UTC ticks of the
    /// initialization time, the same fields ValidateFormat hashes again.
    /// </summary>
    private async ValueTask WriteFormatAsync(CancellationToken ct){var now=DateTimeOffset.UtcNow;var checksum=Hex(SHA256.HashData(Encoding.UTF8.GetBytes($"{FormatVersion}\n{_diskId:D}\n{now.UtcTicks}")));var doc=new IntegrityFormatDocument(FormatVersion,_diskId,now,checksum);await _inner.WriteAsync(FormatKey,JsonSerializer.SerializeToUtf8Bytes(doc,JsonOptions),ct).ConfigureAwait(false);}
    /// <summary>
    /// Rejects a format written for another disk id, which stops a store from opening metadata that
    /// belongs to a different disk.
    /// </summary>
    private void ValidateFormat(byte[] bytes){var doc=JsonSerializer.Deserialize<IntegrityFormatDocument>(bytes,JsonOptions)??throw new InvalidDataException("Integrity format metadata jest pusta.");var expected=Hex(SHA256.HashData(Encoding.UTF8.GetBytes($"{doc.FormatVersion}\n{doc.DiskId:D}\n{doc.InitializedUtc.UtcTicks}")));if(doc.FormatVersion!=FormatVersion||doc.DiskId!=_diskId||!string.Equals(doc.Checksum,expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Integrity format metadata ma nieprawidłową wersję, diskId lub checksum.");}
    private async ValueTask WriteStatusAsync(CancellationToken ct){var checksum=StatusChecksum(_allocated,_verified,_corrupted,_missing,_lastQuick,_lastFull,_lastError);var doc=new IntegrityStatusDocument(FormatVersion,_diskId,_allocated,_verified,_corrupted,_missing,_lastQuick,_lastFull,_lastError,checksum);await _inner.WriteAsync(StatusKey,JsonSerializer.SerializeToUtf8Bytes(doc,JsonOptions),ct).ConfigureAwait(false);}
    /// <summary>
    /// A stored corrupted or missing count, or any stored error, reopens the disk as Critical even
    /// though the format is valid.
    /// </summary>
    private void LoadStatus(byte[] bytes){var doc=JsonSerializer.Deserialize<IntegrityStatusDocument>(bytes,JsonOptions)??throw new InvalidDataException("Integrity status metadata jest pusta.");var checksum=StatusChecksum(doc.Allocated,doc.Verified,doc.Corrupted,doc.Missing,doc.LastQuickScan,doc.LastFullScan,doc.LastError);if(doc.FormatVersion!=FormatVersion||doc.DiskId!=_diskId||!string.Equals(doc.Checksum,checksum,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Integrity status metadata ma nieprawidłową wersję, diskId lub checksum.");_allocated=doc.Allocated;_verified=doc.Verified;_corrupted=doc.Corrupted;_missing=doc.Missing;_lastQuick=doc.LastQuickScan;_lastFull=doc.LastFullScan;_lastError=doc.LastError;if(_corrupted>0||_missing>0||_lastError is not null)_health=DiskHealthState.Critical;}
    private static ChunkIntegrityDocument CreateMetadata(string key,long size,string hash,string? revision,long generation,DateTimeOffset updated){var checksum=MetadataChecksum(key,size,hash,revision,generation,updated);return new ChunkIntegrityDocument(FormatVersion,key,size,hash,revision,generation,updated,checksum);}
    /// <summary>
    /// Size must be positive, so a zero-length payload never passes validation. Sha256 must be 64
    /// hex characters, and the checksum is recomputed from the document's own fields.
    /// </summary>
    private static void ValidateMetadata(ChunkIntegrityDocument value,string expectedKey){if(value.FormatVersion!=FormatVersion||value.ChunkKey!=expectedKey||value.Size<=0||value.Generation<=0||value.Sha256.Length!=64||!string.Equals(value.Checksum,MetadataChecksum(value.ChunkKey,value.Size,value.Sha256,value.RemoteRevision,value.Generation,value.UpdatedUtc),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Nieprawidłowy format lub checksum integrity metadata.");}
    /// <summary>
    /// Records the failure and builds the exception for the caller to throw. The critical state is
    /// set even when the caller then catches the exception, as ScanAsync does.
    /// </summary>
    private ChunkIntegrityFailureException Failure(string key,IntegrityChunkState state,string message,ChunkIntegrityDocument? expected=null,string? actual=null,Exception? inner=null){RecordCritical($"Integrity failure disk={_diskId} chunk={key} state={state}: {message}");return new ChunkIntegrityFailureException(key,state,message,expected?.Sha256,actual,expected?.RemoteRevision,inner);}
    /// <summary>
    /// NotInitialized stays as it is; Active and Error both become Error, which blocks protected
    /// writes.
    /// </summary>
    private void RecordCritical(string message){_health=DiskHealthState.Critical;_protection=_protection==IntegrityProtectionState.NotInitialized?IntegrityProtectionState.NotInitialized:IntegrityProtectionState.Error;_lastError=message;_log?.Invoke(message);}
    private void EnsureRevisioned(){if(_revisioned is null)throw new NotSupportedException("Provider nie obsługuje operacji CAS/revision.");}
    private static bool IsBlock(string key)=>key.StartsWith(BlocksPrefix,StringComparison.Ordinal)&&key.EndsWith(".blk",StringComparison.Ordinal);
    /// <summary>
    /// Keeps the ".blk" extension, e.g. "blocks/x.blk" maps to "integrity/blocks/x.blk.json";
    /// BlockKey reverses this mapping.
    /// </summary>
    private static string MetadataKey(string blockKey)=>MetadataPrefix+blockKey[BlocksPrefix.Length..]+".json";
    private static string BlockKey(string metadataKey)=>BlocksPrefix+metadataKey[MetadataPrefix.Length..^".json".Length];
    /// <summary>
    /// The block file name without extension must parse as the hex index that ChunkBlockStorage
    /// writes, for example "blocks/000000000000002a.blk" gives 42.
    /// </summary>
    private static IntegrityChunkDescriptor ToDescriptor(ChunkIntegrityDocument value){if(!long.TryParse(Path.GetFileNameWithoutExtension(value.ChunkKey),NumberStyles.AllowHexSpecifier,CultureInfo.InvariantCulture,out var index))throw new InvalidDataException($"Nieprawidłowa nazwa chunka '{value.ChunkKey}'.");return new IntegrityChunkDescriptor(value.ChunkKey,index,value.Size,value.Sha256,value.RemoteRevision,value.Generation,value.UpdatedUtc);}
    /// <summary>
    /// Produces uppercase hex, which is why every hash comparison ignores case.
    /// </summary>
    private static string Hex(byte[] hash)=>Convert.ToHexString(hash);
    /// <summary>
    /// A null revision hashes the same as an empty string.
    /// </summary>
    private static string MetadataChecksum(string key,long size,string hash,string? revision,long generation,DateTimeOffset updated)=>Hex(SHA256.HashData(Encoding.UTF8.GetBytes($"{FormatVersion}\n{key}\n{size}\n{hash}\n{revision??string.Empty}\n{generation}\n{updated.UtcTicks}")));
    /// <summary>
    /// A missing scan time hashes as 0 ticks and a null error as an empty string.
    /// </summary>
    private string StatusChecksum(int allocated,int verified,int corrupted,int missing,DateTimeOffset? quick,DateTimeOffset? full,string? error)=>Hex(SHA256.HashData(Encoding.UTF8.GetBytes($"{FormatVersion}\n{_diskId:D}\n{allocated}\n{verified}\n{corrupted}\n{missing}\n{quick?.UtcTicks??0}\n{full?.UtcTicks??0}\n{error??string.Empty}")));
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, which applies to every
    /// document written and read here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web){WriteIndented=true};
    /// <summary>
    /// Keeps the raw object next to the parsed document because its revision is the CAS base for
    /// metadata updates and deletes.
    /// </summary>
    private readonly record struct MetadataObject(ChunkIntegrityDocument Document,RevisionedChunkObject Object);
    private sealed record IntegrityFormatDocument(int FormatVersion,Guid DiskId,DateTimeOffset InitializedUtc,string Checksum);
    private sealed record IntegrityStatusDocument(int FormatVersion,Guid DiskId,int Allocated,int Verified,int Corrupted,int Missing,DateTimeOffset? LastQuickScan,DateTimeOffset? LastFullScan,string? LastError,string Checksum);
    private sealed record ChunkIntegrityDocument(int FormatVersion,string ChunkKey,long Size,string Sha256,string? RemoteRevision,long Generation,DateTimeOffset UpdatedUtc,string Checksum);
}
