/*
 * Stores and reads byte chunks as files under one Dropbox folder, reached through an
 * IDropboxTransport, and exposes them through plain chunk, revisioned and versioned-object
 * interfaces. Every key is normalized and joined onto RootPath. Every remote call goes through
 * ExecuteAsync, which retries transient failures with backoff, logs each attempt and updates
 * counters that GetMetricsSnapshot reads. Downloads and uploads are checked against the Dropbox
 * content_hash whenever the server supplies one. Conditional writes and deletes map version tokens
 * onto Dropbox revisions.
 */
using System.Diagnostics;
using System.Net.Http;
using BelviFen.Cloud;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Sources;
using BelviFen.Recovery;
using BelviFen.Storage.Chunk;
using Dropbox.Api.Files;

namespace BelviFen.Storage.Dropbox;

/// <summary>
/// One instance backs all these interfaces, so chunk and object callers share the same transport,
/// root folder and metric counters.
/// </summary>
public sealed class DropboxChunkStore
    : IRevisionedChunkStore,
      IChunkStore,
      IAsyncDisposable,
      IVersionedObjectStore,
      IRevisionMetadataStore,
      IProviderRevisionSource
{
    /// <summary>
    /// Every remote call goes through this transport, and DisposeAsync disposes it.
    /// </summary>
    private readonly IDropboxTransport _transport;
    private readonly Action<string>? _log;
    /// <summary>
    /// Total number of tries per operation, the first included, so 1 disables retries.
    /// </summary>
    private readonly int _maxAttempts;
    private readonly TimeSpan _baseRetryDelay;
    /// <summary>
    /// Waits between retries; the public constructor uses Task.Delay, and the internal one lets
    /// tests supply their own.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Metric counters, changed only through Interlocked so concurrent operations can update them
    /// without a lock.
    /// </summary>
    private long _getCount;
    private long _putCount;
    private long _bytesDownloaded;
    private long _bytesUploaded;
    private long _operationCount;
    /// <summary>
    /// Sum of the final attempt's elapsed time for each recorded operation; GetMetricsSnapshot
    /// divides it by _operationCount.
    /// </summary>
    private long _totalLatencyTicks;
    private long _retries;
    private long _rateLimitEvents;
    private long _conflicts;

    /// <summary>
    /// Defaults are a 100 second request timeout, a 200 ms base retry delay and Task.Delay for
    /// waiting.
    /// </summary>
    public DropboxChunkStore(
        DropboxStoredCredential credential,
        string rootPath,
        Action<string>? log = null,
        int maxAttempts = 3,
        TimeSpan? requestTimeout = null)
        : this(
            new DropboxSdkTransport(credential, requestTimeout ?? TimeSpan.FromSeconds(100)),
            rootPath,
            log,
            maxAttempts,
            TimeSpan.FromMilliseconds(200),
            Task.Delay)
    {
    }

    internal DropboxChunkStore(
        IDropboxTransport transport,
        string rootPath,
        Action<string>? log,
        int maxAttempts,
        TimeSpan baseRetryDelay,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        // Zero or negative would leave ExecuteAsync's loop with no attempt allowed to retry or
        // succeed meaningfully, so it is rejected.
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        }

        _transport = transport;
        // Throws for a root that resolves to the Dropbox root itself or contains "." or ".."
        // segments.
        RootPath = NormalizeRootPath(rootPath);
        _log = log;
        _maxAttempts = maxAttempts;
        _baseRetryDelay = baseRetryDelay;
        _delay = delay;
    }

    public string RootPath { get; }

    /// <summary>
    /// Counted as an operation for latency but, being named EXISTS, never as a GET.
    /// </summary>
    public async ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        return await ExecuteAsync(
            "EXISTS",
            key,
            null,
            token => _transport.ExistsAsync(GetDropboxPath(key), token),
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        // A missing key costs one EXISTS call and becomes ChunkNotFoundException rather than a
        // transport error.
        if (!await ExistsAsync(key, cancellationToken).ConfigureAwait(false))
        {
            throw new ChunkNotFoundException(key);
        }

        var value = await ExecuteAsync(
            "GET",
            key,
            null,
            token => _transport.DownloadAsync(GetDropboxPath(key), token),
            cancellationToken).ConfigureAwait(false);
        // The size is known only once downloaded, so GET counts its bytes here.
        Interlocked.Add(ref _bytesDownloaded, value.Data.Length);

        // An empty or missing server hash skips verification; otherwise the hashes are compared
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(value.ContentHash))
        {
            using var stream = new MemoryStream(value.Data, writable: false);
            var actualHash = ContentHasher.ComputeHash(stream);
            if (!string.Equals(actualHash, value.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new ChunkStoreIntegrityException(
                    $"Dropbox GET '{key}': content_hash odpowiedzi nie zgadza się z pobranymi danymi.");
            }
        }

        _log?.Invoke($"Dropbox GET {key} size={value.Data.Length} bytes integrity=OK");
        return value.Data;
    }

    public async ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // The expected hash is computed from a copy of the data before the upload, so it reflects
        // exactly what was sent.
        using var hashStream = new MemoryStream(data.ToArray(), writable: false);
        var expectedHash = ContentHasher.ComputeHash(hashStream);
        // Passing data.Length makes RecordOperation add these bytes to _bytesUploaded and count a
        // PUT on success.
        var metadata = await ExecuteAsync(
            "PUT",
            key,
            data.Length,
            token => _transport.UploadAsync(
                GetDropboxPath(key),
                data,
                DropboxConditionalWriteMode.Overwrite,
                null,
                token),
            cancellationToken).ConfigureAwait(false);

        // The comparison uses the hash returned in the upload metadata, so it can only happen
        // after the server has replied.
        if (!string.IsNullOrWhiteSpace(metadata.ContentHash)
            && !string.Equals(expectedHash, metadata.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ChunkStoreIntegrityException(
                $"Dropbox PUT '{key}': content_hash potwierdzonego obiektu nie zgadza się z wysłanymi danymi.");
        }
    }

    public async ValueTask<RevisionedChunkObject> ReadRevisionedAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        // Normalized once here so the existence check, download and error messages all use the
        // same key.
        key = NormalizeKey(key, false);
        if (!await ExistsAsync(key, cancellationToken).ConfigureAwait(false))
        {
            throw new ChunkNotFoundException(key);
        }

        var value = await ExecuteAsync(
            "GET-REV",
            key,
            null,
            token => _transport.DownloadAsync(GetDropboxPath(key), token),
            cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _bytesDownloaded, value.Data.Length);

        ValidateDownloadedHash(key, value);
        // Size comes from the downloaded array, not from server metadata.
        return new RevisionedChunkObject(
            value.Data,
            new RevisionedChunkMetadata(
                value.Revision,
                value.ServerModifiedUtc,
                value.Data.LongLength,
                value.ContentHash));
    }

    public async ValueTask<RevisionedChunkMetadata> GetRevisionMetadataAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        key = NormalizeKey(key, false);
        // Reads only metadata, with no body download and no hash check.
        var metadata = await ExecuteAsync(
            "METADATA",
            key,
            null,
            token => _transport.GetMetadataAsync(GetDropboxPath(key), token),
            cancellationToken).ConfigureAwait(false);

        return new RevisionedChunkMetadata(
            metadata.Revision,
            metadata.ServerModifiedUtc,
            metadata.Size,
            metadata.ContentHash);
    }

    public async ValueTask<RemoteObjectInfo> StatAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        // The returned info carries the key exactly as the caller passed it, not the normalized
        // form.
        var metadata = await GetRevisionMetadataAsync(key, cancellationToken).ConfigureAwait(false);
        return ToRemoteInfo(key, metadata);
    }

    public async ValueTask<RemoteObject> ReadObjectAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        var value = await ReadRevisionedAsync(key, cancellationToken).ConfigureAwait(false);
        return new RemoteObject(value.Data, ToRemoteInfo(key, value.Metadata));
    }

    public async ValueTask<RemoteObjectInfo> WriteObjectAsync(
        string key,
        ReadOnlyMemory<byte> data,
        RemoteWriteCondition condition,
        CancellationToken cancellationToken = default)
    {
        // Null is rejected before the switch so no upload starts without a condition.
        ArgumentNullException.ThrowIfNull(condition);

        // Maps the generic write conditions onto Dropbox write modes: Replace overwrites,
        // CreateIfAbsent adds, and UpdateIfVersionMatches updates only from the given revision.
        // Any other mode is rejected.
        var metadata = condition.Mode switch
        {
            RemoteWriteMode.Replace => await WriteReplaceWithMetadataAsync(key, data, cancellationToken)
                .ConfigureAwait(false),
            RemoteWriteMode.CreateIfAbsent => await CreateIfAbsentAsync(key, data, cancellationToken)
                .ConfigureAwait(false),
            RemoteWriteMode.UpdateIfVersionMatches => await WriteIfRevisionAsync(
                    key,
                    data,
                    condition.ExpectedVersionToken
                    ?? throw new ArgumentException(
                        "UpdateIfVersionMatches wymaga ExpectedVersionToken.",
                        nameof(condition)),
                    cancellationToken)
                .ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(condition))
        };

        return ToRemoteInfo(key, metadata);
    }

    public ValueTask DeleteObjectAsync(
        string key,
        RemoteDeleteCondition condition,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(condition);

        // A null token means an unconditional delete; any token makes the delete succeed only at
        // that revision.
        return condition.ExpectedVersionToken is null
            ? DeleteAsync(key, cancellationToken)
            : DeleteIfRevisionAsync(key, condition.ExpectedVersionToken, cancellationToken);
    }

    internal ProviderMetricsSnapshot GetMetricsSnapshot()
    {
        // Operations and latency are read separately, so under concurrent calls the average can
        // mix slightly different moments. Example: 4 operations totaling 800 ms of ticks give 200
        // ms.
        var operations = Interlocked.Read(ref _operationCount);
        var latencyTicks = Interlocked.Read(ref _totalLatencyTicks);
        return new ProviderMetricsSnapshot(
            Interlocked.Read(ref _getCount),
            Interlocked.Read(ref _putCount),
            Interlocked.Read(ref _bytesDownloaded),
            Interlocked.Read(ref _bytesUploaded),
            operations == 0 ? 0 : TimeSpan.FromTicks(latencyTicks).TotalMilliseconds / operations,
            Interlocked.Read(ref _retries),
            Interlocked.Read(ref _rateLimitEvents),
            0,
            Interlocked.Read(ref _conflicts));
    }

    public ValueTask<RevisionedChunkMetadata> CreateIfAbsentAsync(
        string key,
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default)
    {
        // Add mode writes only when no file exists at the path.
        return WriteConditionalAsync(key, data, DropboxConditionalWriteMode.Add, null, cancellationToken);
    }

    public ValueTask<RevisionedChunkMetadata> WriteIfRevisionAsync(
        string key,
        ReadOnlyMemory<byte> data,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        // The revision is checked here, before any hashing or upload.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedRevision);
        return WriteConditionalAsync(
            key,
            data,
            DropboxConditionalWriteMode.Update,
            expectedRevision,
            cancellationToken);
    }

    public async ValueTask DeleteIfRevisionAsync(
        string key,
        string expectedRevision,
        CancellationToken cancellationToken = default)
    {
        key = NormalizeKey(key, false);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedRevision);

        // The lambda returns true only to fit ExecuteAsync's result-returning signature.
        await ExecuteAsync(
            "DELETE-CAS",
            key,
            null,
            async token =>
            {
                await _transport.DeleteIfRevisionAsync(GetDropboxPath(key), expectedRevision, token).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await ExecuteAsync(
            "DELETE",
            key,
            null,
            async token =>
            {
                await _transport.DeleteAsync(GetDropboxPath(key), token).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<string> ListAsync(
        string prefix,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The folder listed is the parent of the prefix, e.g. prefix "chunks/ab" lists folder
        // "chunks" and then filters by name. A prefix with no slash lists RootPath itself.
        var normalizedPrefix = NormalizeKey(prefix, allowEmpty: true);
        var folderKey = normalizedPrefix.EndsWith("/", StringComparison.Ordinal)
            ? normalizedPrefix.TrimEnd('/')
            : GetParentKey(normalizedPrefix);

        // The whole folder listing is fetched in one retried call before anything is yielded, so
        // retries never repeat partially yielded results.
        var list = await ExecuteAsync(
            "LIST",
            normalizedPrefix,
            null,
            token => _transport.ListAsync(GetDropboxPath(folderKey, allowEmpty: true), token),
            cancellationToken).ConfigureAwait(false);
        var rootPrefix = RootPath + "/";

        foreach (var path in list)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paths outside the root folder are skipped; the root comparison ignores case.
            if (!path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var key = path[rootPrefix.Length..];
            // Example: root "/vault", path "/vault/chunks/ab12", prefix "chunks/ab" yields key
            // "chunks/ab12".
            if (key.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                yield return key;
            }
        }
    }

    public async ValueTask DeleteRootAsync(CancellationToken cancellationToken = default)
    {
        // Deletes RootPath directly; NormalizeRootPath keeps it from ever being the Dropbox root.
        // It is logged under the key "<root>".
        await ExecuteAsync(
            "DELETE",
            "<root>",
            null,
            async token =>
            {
                await _transport.DeleteAsync(RootPath, token).ConfigureAwait(false);
                return true;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // Disposes the transport even when it was supplied through the internal constructor.
        return _transport.DisposeAsync();
    }

    public async ValueTask<IReadOnlyList<ProviderRevisionCandidate>> ListRevisionsAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        key = NormalizeKey(key, false);
        var revisions = await ExecuteAsync(
            "LIST-REVISIONS",
            key,
            null,
            token => _transport.ListRevisionsAsync(GetDropboxPath(key), token),
            cancellationToken).ConfigureAwait(false);

        // Materialized into an array so the caller gets a fixed list.
        return revisions.Select(value => new ProviderRevisionCandidate(
            value.Revision,
            value.ServerModifiedUtc,
            value.Size,
            value.IsRestorable)).ToArray();
    }

    public async ValueTask<byte[]> ReadRevisionAsync(
        string key,
        string revision,
        CancellationToken cancellationToken = default)
    {
        // Called only to validate the key and throw on a bad one; the download is addressed by
        // revision alone, and the key appears only in logs and errors.
        NormalizeKey(key, false);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision);

        var value = await ExecuteAsync(
            "GET-REVISION",
            key,
            null,
            token => _transport.DownloadRevisionAsync(revision, token),
            cancellationToken).ConfigureAwait(false);
        Interlocked.Add(ref _bytesDownloaded, value.Data.Length);
        ValidateDownloadedHash(key, value);
        // Even with a matching hash, the data must belong to the exact revision requested,
        // compared ordinally.
        if (!string.Equals(value.Revision, revision, StringComparison.Ordinal))
        {
            throw new ChunkStoreIntegrityException(
                $"Dropbox zwrócił revision '{value.Revision}' zamiast żądanej '{revision}'.");
        }

        return value.Data;
    }

    private async ValueTask<RevisionedChunkMetadata> WriteConditionalAsync(
        string key,
        ReadOnlyMemory<byte> data,
        DropboxConditionalWriteMode mode,
        string? expectedRevision,
        CancellationToken cancellationToken)
    {
        // Shared by Add, Update and Overwrite uploads; expectedRevision is non-null only for
        // Update.
        key = NormalizeKey(key, false);
        using var stream = new MemoryStream(data.ToArray(), writable: false);
        var expectedHash = ContentHasher.ComputeHash(stream);
        var metadata = await ExecuteAsync(
            "PUT-CAS",
            key,
            data.Length,
            token => _transport.UploadAsync(GetDropboxPath(key), data, mode, expectedRevision, token),
            cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(metadata.ContentHash)
            && !string.Equals(expectedHash, metadata.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ChunkStoreIntegrityException(
                $"Dropbox PUT-CAS '{key}': content_hash nie zgadza się z wysłanymi danymi.");
        }

        // Metadata comes from the server's reply, so Size and Revision are what Dropbox recorded.
        return new RevisionedChunkMetadata(
            metadata.Revision,
            metadata.ServerModifiedUtc,
            metadata.Size,
            metadata.ContentHash);
    }

    private async ValueTask<RevisionedChunkMetadata> WriteReplaceWithMetadataAsync(
        string key,
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken)
    {
        key = NormalizeKey(key, false);
        // The key is normalized again inside WriteConditionalAsync; normalization is idempotent,
        // so nothing changes.
        return await WriteConditionalAsync(key, data, DropboxConditionalWriteMode.Overwrite, null, cancellationToken)
            .ConfigureAwait(false);
    }

    private static RemoteObjectInfo ToRemoteInfo(string key, RevisionedChunkMetadata metadata)
    {
        // Maps the Dropbox revision onto the generic version token.
        return new RemoteObjectInfo(
            key,
            metadata.Size,
            metadata.VersionToken,
            metadata.ContentHash,
            metadata.ServerModifiedUtc);
    }

    private static void ValidateDownloadedHash(string key, DropboxObject value)
    {
        // Without a server hash there is nothing to compare, so the data is accepted as is.
        if (string.IsNullOrWhiteSpace(value.ContentHash))
        {
            return;
        }

        using var stream = new MemoryStream(value.Data, writable: false);
        if (!string.Equals(ContentHasher.ComputeHash(stream), value.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new ChunkStoreIntegrityException(
                $"Dropbox GET '{key}': content_hash odpowiedzi nie zgadza się z pobranymi danymi.");
        }
    }

    /// <summary>
    /// Runs action until it succeeds, fails with a non-retryable error, or uses up _maxAttempts.
    /// Example with 3 attempts and the 200 ms base: a transient failure waits 200 ms, a second one
    /// waits 400 ms, and a third is rethrown.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(
        string operation,
        string key,
        int? size,
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            // A fresh stopwatch per attempt, so logged and recorded time covers only the current
            // try.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = await action(cancellationToken).ConfigureAwait(false);
                RecordOperation(operation, size, stopwatch.Elapsed, success: true, error: null);
                _log?.Invoke(
                    $"Dropbox {operation} {key} size={FormatSize(size)} elapsed={stopwatch.ElapsedMilliseconds} ms " +
                    $"retry={attempt - 1} result=OK");
                return result;
            }
            catch (Exception exception) when (IsRetryable(exception) && attempt < _maxAttempts)
            {
                // Retried attempts are not passed to RecordOperation; only the final outcome
                // counts as an operation.
                Interlocked.Increment(ref _retries);
                if (exception is ChunkStoreRateLimitException)
                {
                    Interlocked.Increment(ref _rateLimitEvents);
                }
                var delay = GetRetryDelay(exception, attempt);
                _log?.Invoke(
                    $"Dropbox {operation} {key} size={FormatSize(size)} elapsed={stopwatch.ElapsedMilliseconds} ms " +
                    $"retry={attempt} result=RETRY error={exception.GetType().Name} delay={delay.TotalMilliseconds:0} ms");
                // Cancellation during the wait is passed to the delay function, and the operation
                // then ends with its exception.
                await _delay(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Reached for non-retryable errors, including cancellation, and for a retryable
                // error on the last allowed attempt.
                RecordOperation(operation, size, stopwatch.Elapsed, success: false, error: exception);
                _log?.Invoke(
                    $"Dropbox {operation} {key} size={FormatSize(size)} elapsed={stopwatch.ElapsedMilliseconds} ms " +
                    $"retry={attempt - 1} result=ERROR error={exception.GetType().Name}");
                throw;
            }

            // Reached only after a retry delay, since the other paths return or throw.
            attempt++;
        }
    }

    private void RecordOperation(string operation, int? size, TimeSpan elapsed, bool success, Exception? error)
    {
        // Failures count toward operations and latency too, so the average includes failed calls.
        Interlocked.Increment(ref _operationCount);
        Interlocked.Add(ref _totalLatencyTicks, elapsed.Ticks);
        // Conflicts are counted even though the operation failed, before the success check
        // returns.
        if (error is RemoteWriteConflictException)
        {
            Interlocked.Increment(ref _conflicts);
        }

        if (!success)
        {
            return;
        }

        // Matches GET, GET-REV and GET-REVISION; those pass a null size, so their bytes are added
        // by the callers instead.
        if (operation.StartsWith("GET", StringComparison.Ordinal))
        {
            Interlocked.Increment(ref _getCount);
            if (size is not null)
            {
                Interlocked.Add(ref _bytesDownloaded, size.Value);
            }
        }
        else if (operation.StartsWith("PUT", StringComparison.Ordinal))
        {
            Interlocked.Increment(ref _putCount);
            if (size is not null)
            {
                Interlocked.Add(ref _bytesUploaded, size.Value);
            }
        }
    }

    /// <summary>
    /// Rate limits, network errors and API errors flagged transient are retried; all other errors
    /// fail at once.
    /// </summary>
    private static bool IsRetryable(Exception exception)
    {
        return exception is ChunkStoreRateLimitException
            or ChunkStoreNetworkException
            || exception is ChunkStoreApiException { IsTransient: true };
    }

    private TimeSpan GetRetryDelay(Exception exception, int attempt)
    {
        // A server-supplied Retry-After wins over exponential backoff.
        if (exception is ChunkStoreRateLimitException { RetryAfter: { } retryAfter })
        {
            return retryAfter;
        }

        // Doubles per attempt: attempt 1 gives base, attempt 2 gives 2×base, attempt 3 gives
        // 4×base.
        return TimeSpan.FromMilliseconds(_baseRetryDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));
    }

    private string GetDropboxPath(string key, bool allowEmpty = false)
    {
        var normalized = NormalizeKey(key, allowEmpty);
        // Example: root "/vault", key "a/b" gives "/vault/a/b"; an empty key, where allowed, gives
        // "/vault".
        return normalized.Length == 0 ? RootPath : RootPath + "/" + normalized;
    }

    private static string NormalizeRootPath(string path)
    {
        // Example: "\\vault\\chunks\\" becomes "/vault/chunks"; "" or "/" becomes "/" and is
        // rejected.
        var normalized = "/" + path.Replace('\\', '/').Trim('/');
        if (normalized == "/")
        {
            throw new ArgumentException("RootPath nie może wskazywać korzenia Dropbox.", nameof(path));
        }

        // Reuses key validation to reject "." and ".." segments in the root; the result is
        // discarded.
        NormalizeKey(normalized, false);
        return normalized;
    }

    private static string NormalizeKey(string key, bool allowEmpty)
    {
        ArgumentNullException.ThrowIfNull(key);

        // Backslashes become slashes and outer slashes are dropped; inner empty segments such as
        // "a//b" are kept as they are.
        var normalized = key.Replace('\\', '/').Trim('/');
        if (!allowEmpty && normalized.Length == 0)
        {
            throw new ArgumentException("Klucz nie może być pusty.", nameof(key));
        }

        // Empty segments are ignored only for this check, which rejects "." and ".." anywhere in
        // the key.
        if (normalized.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => segment is "." or ".."))
        {
            throw new ArgumentException("Klucz zawiera niedozwolony segment.", nameof(key));
        }

        return normalized;
    }

    private static string GetParentKey(string key)
    {
        var separator = key.LastIndexOf('/');
        // Example: "chunks/ab" gives "chunks"; a key without a slash gives the empty string.
        return separator < 0 ? string.Empty : key[..separator];
    }

    private static string FormatSize(int? size)
    {
        // Used only in log lines, where a null size is written as "n/a".
        return size is null ? "n/a" : $"{size.Value} bytes";
    }
}
