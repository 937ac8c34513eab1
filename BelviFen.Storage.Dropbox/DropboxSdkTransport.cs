/*
 * Adapts a Dropbox SDK client to the chunk store's transport operations: existence and metadata
 * checks, whole-object and per-revision downloads, paged revision listing, conditional uploads and
 * deletes, and recursive file listing. Each operation checks the caller's token once, calls the
 * SDK, and turns the SDK's results into DropboxObject or DropboxObjectMetadata records with
 * zero-offset timestamps. Not-found and conflict replies are picked out first by the small
 * IsNotFound and IsConflict helpers, so callers get false, an empty list, ChunkNotFoundException
 * or RemoteWriteConflictException. Other failures go through MapException into the chunk store's
 * exception types. Uploads create each parent folder before writing, and the one client is shared
 * by all calls until DisposeAsync releases it.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.Dropbox;

internal sealed class DropboxSdkTransport : IDropboxTransport, IAsyncDisposable
{
    /// <summary>
    /// Built once in the constructor and used by every operation; after DisposeAsync no operation
    /// can use it.
    /// </summary>
    private readonly DropboxClient _client;

    /// <summary>
    /// Wraps a bare access token as a developer credential and delegates to the credential
    /// constructor.
    /// </summary>
    public DropboxSdkTransport(string accessToken, TimeSpan timeout)
        : this(DropboxStoredCredential.Developer(accessToken), timeout)
    {
    }

    public DropboxSdkTransport(DropboxStoredCredential credential, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // The user agent string and timeout are handed to the factory; the timeout is what later
        // shows up as a TaskCanceledException in MapException.
        this._client = DropboxClientFactory.Create(credential, "BelviFen/1.0", timeout, true);
    }

    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken)
    {
        // The token is checked only here and is not passed to the SDK call, so a cancellation
        // arriving during the request does not stop it.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await this._client.Files.GetMetadataAsync(
                path,
                includeMediaInfo: false,
                includeDeleted: false,
                includeHasExplicitSharedMembers: false).ConfigureAwait(false);

            // Any successful lookup counts, so a folder at the path also yields true; there is no
            // IsFile check here, unlike GetMetadataAsync.
            return true;
        }
        catch (ApiException<GetMetadataError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            // Only a path-not-found reply means absent; auth, rate-limit or network failures are
            // still thrown through MapException.
            return false;
        }
        catch (Exception exception)
        {
            throw MapException("METADATA", path, exception, cancellationToken);
        }
    }

    public async Task<DropboxObjectMetadata> GetMetadataAsync(
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var metadata = await this._client.Files.GetMetadataAsync(
                path,
                includeMediaInfo: false,
                includeDeleted: false,
                includeHasExplicitSharedMembers: false).ConfigureAwait(false);

            // A folder at the path is reported as an integrity error, because the result record
            // can only describe a file.
            if (!metadata.IsFile)
            {
                throw new ChunkStoreIntegrityException(
                    $"Dropbox METADATA '{path}': obiekt nie jest plikiem.");
            }

            var file = metadata.AsFile;
            // The size goes through a checked cast, so a value above long.MaxValue raises
            // OverflowException, which MapException reports as an unexpected, non-transient
            // provider error.
            return new DropboxObjectMetadata(
                Revision: file.Rev,
                ServerModifiedUtc: new DateTimeOffset(
                    file.ServerModified,
                    TimeSpan.Zero),
                Size: checked((long)file.Size),
                ContentHash: file.ContentHash);
        }
        catch (ApiException<GetMetadataError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            throw new ChunkNotFoundException(path, exception);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            throw MapException("METADATA", path, exception, cancellationToken);
        }
    }

    public async Task<DropboxObject> DownloadAsync(
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The whole body is buffered in memory. Only the copy below receives the token, so
            // cancellation can interrupt the stream read but not the request itself.
            using var response = await this._client.Files
                .DownloadAsync(path)
                .ConfigureAwait(false);
            await using var content = await response.GetContentAsStreamAsync()
                .ConfigureAwait(false);
            using var output = new MemoryStream();
            await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);

            // ToArray copies the buffered bytes, so the returned array outlives the disposed
            // stream and response.
            return new DropboxObject(
                Data: output.ToArray(),
                Revision: response.Response.Rev,
                ServerModifiedUtc: new DateTimeOffset(
                    response.Response.ServerModified,
                    TimeSpan.Zero),
                ContentHash: response.Response.ContentHash);
        }
        catch (ApiException<DownloadError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            throw new ChunkNotFoundException(path, exception);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            throw MapException("GET", path, exception, cancellationToken);
        }
    }


    /// <summary>
    /// Addresses a specific revision through the "rev:" path form. A missing revision is not
    /// special-cased and surfaces as a non-transient ChunkStoreApiException rather than
    /// ChunkNotFoundException.
    /// </summary>
    public async Task<DropboxObject> DownloadRevisionAsync(
        string revision,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var response = await this._client.Files
                .DownloadAsync("rev:" + revision)
                .ConfigureAwait(false);
            await using var content = await response.GetContentAsStreamAsync()
                .ConfigureAwait(false);
            using var output = new MemoryStream();
            await content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);

            return new DropboxObject(
                Data: output.ToArray(),
                Revision: response.Response.Rev,
                ServerModifiedUtc: new DateTimeOffset(
                    response.Response.ServerModified,
                    TimeSpan.Zero),
                ContentHash: response.Response.ContentHash);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            // The revision string stands in for the path in the error message.
            throw MapException("GET-REVISION", revision, exception, cancellationToken);
        }
    }

    public async Task<IReadOnlyList<DropboxRevisionMetadata>> ListRevisionsAsync(
        string path,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var revisions = new List<DropboxRevisionMetadata>();
            string? continuation = null;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Requests pages of up to 100 entries in path mode. From the second page on, the
                // fourth argument carries the rev of the previous page's last entry.
                var result = await this._client.Files.ListRevisionsAsync(
                    new ListRevisionsArg(
                        path,
                        ListRevisionsMode.Path.Instance,
                        100,
                        continuation,
                        true)).ConfigureAwait(false);
                // A missing IsRestorable flag is treated as not restorable.
                revisions.AddRange(result.Entries.Select(entry => new DropboxRevisionMetadata(
                    Revision: entry.Rev,
                    ServerModifiedUtc: new DateTimeOffset(entry.ServerModified, TimeSpan.Zero),
                    Size: checked((long)entry.Size),
                    IsRestorable: entry.IsRestorable ?? false)));

                // An empty page ends the loop even if HasMore is set, because there would be no
                // last entry to take the next continuation from.
                if (!result.HasMore || result.Entries.Count == 0)
                {
                    return revisions;
                }

                continuation = result.Entries[^1].Rev;
            }
            while (true);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            throw MapException("LIST-REVISIONS", path, exception, cancellationToken);
        }
    }

    public async Task<DropboxObjectMetadata> UploadAsync(
        string path,
        ReadOnlyMemory<byte> data,
        DropboxConditionalWriteMode mode,
        string? expectedRevision,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // Runs before the write-mode check, so folders are created even when the call then
            // fails on a bad mode.
            await this.EnsureParentFoldersAsync(path).ConfigureAwait(false);

            // Update without a non-blank expectedRevision, and any unlisted mode value, throw
            // ArgumentException. It is thrown inside the try, so the caller receives it wrapped by
            // MapException as a non-transient ChunkStoreApiException.
            WriteMode writeMode = mode switch
            {
                DropboxConditionalWriteMode.Overwrite => WriteMode.Overwrite.Instance,
                DropboxConditionalWriteMode.Add => WriteMode.Add.Instance,
                DropboxConditionalWriteMode.Update when !string.IsNullOrWhiteSpace(expectedRevision) =>
                    new WriteMode.Update(expectedRevision),
                _ => throw new ArgumentException("Tryb Update wymaga expectedRevision.", nameof(expectedRevision))
            };

            // Copies the caller's memory into a read-only stream for the SDK body.
            using var stream = new MemoryStream(data.ToArray(), writable: false);
            // Autorename is off, so a clash raises an error instead of writing under another name.
            // Strict conflict detection is requested for Add and Update only.
            var metadata = await this._client.Files.UploadAsync(
                path: path,
                mode: writeMode,
                autorename: false,
                clientModified: null,
                mute: true,
                propertyGroups: null,
                strictConflict: mode != DropboxConditionalWriteMode.Overwrite,
                contentHash: null,
                body: stream).ConfigureAwait(false);

            return new DropboxObjectMetadata(
                Revision: metadata.Rev,
                ServerModifiedUtc: new DateTimeOffset(
                    metadata.ServerModified,
                    TimeSpan.Zero),
                Size: checked((long)metadata.Size),
                ContentHash: metadata.ContentHash);
        }
        catch (ApiException<UploadError> exception)
        when (IsConflict(exception.ErrorResponse))
        {
            // For example, Add onto an existing path or Update with a stale revision ends here,
            // rather than in MapException.
            throw new RemoteWriteConflictException(
                path,
                $"Dropbox PUT '{path}': konflikt revision/istniejącego obiektu.",
                exception);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            throw MapException("PUT", path, exception, cancellationToken);
        }
    }

    public async Task DeleteIfRevisionAsync(
        string path,
        string expectedRevision,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // The expected revision is sent with the delete, so the server removes the file only
            // if its current revision still matches.
            await this._client.Files.DeleteV2Async(
                new DeleteArg(path, expectedRevision)).ConfigureAwait(false);
        }
        catch (ApiException<DeleteError> exception)
        when (IsConflict(exception.ErrorResponse))
        {
            // The current revision differs from expectedRevision, so nothing was deleted.
            throw new RemoteWriteConflictException(
                path,
                $"Dropbox DELETE '{path}': konflikt revision.",
                exception);
        }
        catch (ApiException<DeleteError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            // Unlike DeleteAsync, absence is reported as a conflict, because the expected revision
            // can no longer be confirmed.
            throw new RemoteWriteConflictException(
                path,
                $"Dropbox DELETE '{path}': obiekt już nie istnieje.",
                exception);
        }
        catch (Exception exception) when (exception is not ChunkStoreException)
        {
            throw MapException("DELETE-CAS", path, exception, cancellationToken);
        }
    }

    public async Task DeleteAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await this._client.Files.DeleteV2Async(path).ConfigureAwait(false);
        }
        catch (ApiException<DeleteError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            // Deleting an absent object is idempotent.
        }
        catch (Exception exception)
        {
            throw MapException("DELETE", path, exception, cancellationToken);
        }
    }

    public async Task<IReadOnlyList<string>> ListAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var entries = new List<string>();
            // Lists the whole subtree below the path and keeps only files, by their display path;
            // folder entries are dropped.
            var result = await this._client.Files.ListFolderAsync(
                path: path,
                recursive: true,
                includeDeleted: false).ConfigureAwait(false);

            while (true)
            {
                entries.AddRange(result.Entries
                    .Where(entry => entry.IsFile)
                    .Select(entry => entry.PathDisplay));

                if (!result.HasMore)
                {
                    return entries;
                }

                // Follows the cursor until HasMore is false, adding each page to the same list.
                result = await this._client.Files
                    .ListFolderContinueAsync(result.Cursor)
                    .ConfigureAwait(false);
            }
        }
        catch (ApiException<ListFolderError> exception) when (IsNotFound(exception.ErrorResponse))
        {
            // A missing folder is treated as holding no files.
            return [];
        }
        catch (Exception exception)
        {
            throw MapException("LIST", path, exception, cancellationToken);
        }
    }

    public ValueTask DisposeAsync()
    {
        // The client is disposed synchronously, and the method returns a completed task.
        this._client.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task EnsureParentFoldersAsync(string filePath)
    {
        // The final segment is the file name and is skipped. For "/a/b/c.bin" the segments are a,
        // b and c.bin, so "/a" and then "/a/b" are created in that order. A single-segment path
        // creates nothing.
        var segments = filePath.Trim('/').Split('/');
        var current = string.Empty;

        for (var index = 0; index < segments.Length - 1; index++)
        {
            current += "/" + segments[index];

            try
            {
                // One request per ancestor on every upload. Errors other than the conflict below
                // reach UploadAsync's catch and are mapped as PUT failures.
                await this._client.Files.CreateFolderV2Async(current).ConfigureAwait(false);
            }
            catch (ApiException<CreateFolderError> exception)
            when (exception.ErrorResponse.IsPath &&
                  exception.ErrorResponse.AsPath.Value.IsConflict)
            {
                // Folder already present.
            }
        }
    }

    private static bool IsNotFound(GetMetadataError error) =>
        error.IsPath && error.AsPath.Value.IsNotFound;

    private static bool IsNotFound(DownloadError error) =>
        error.IsPath && error.AsPath.Value.IsNotFound;

    /// <summary>
    /// Delete errors report a missing path under path lookup, not under path.
    /// </summary>
    private static bool IsNotFound(DeleteError error) =>
        error.IsPathLookup && error.AsPathLookup.Value.IsNotFound;

    /// <summary>
    /// Upload conflicts sit in the write-failure reason under the path case.
    /// </summary>
    private static bool IsConflict(UploadError error) =>
        error.IsPath && error.AsPath.Value.Reason.IsConflict;

    private static bool IsConflict(DeleteError error) =>
        error.IsPathWrite && error.AsPathWrite.Value.IsConflict;

    private static bool IsNotFound(ListFolderError error) =>
        error.IsPath && error.AsPath.Value.IsNotFound;

    private static Exception MapException(
        string operation,
        string path,
        Exception exception,
        CancellationToken cancellationToken)
    {
        // Checked before the TaskCanceledException case, since that type is an
        // OperationCanceledException. A caller's own cancellation is returned unchanged instead of
        // being reported as a timeout.
        if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
        {
            return exception;
        }

        if (exception is AuthException)
        {
            return new ChunkStoreAuthenticationException(
                $"Dropbox {operation} '{path}': odrzucona autoryzacja.",
                exception);
        }

        // The retry delay is given in seconds, so a RetryAfter of 30 becomes a 30-second TimeSpan
        // on the mapped exception.
        if (exception is RateLimitException rateLimit)
        {
            return new ChunkStoreRateLimitException(
                $"Dropbox {operation} '{path}': limit żądań.",
                TimeSpan.FromSeconds(rateLimit.RetryAfter),
                exception);
        }

        // When the caller has not cancelled, a TaskCanceledException here comes from the client's
        // own timeout. It is reported as a network failure with IsTimeout set, unlike the
        // HttpRequestException and IOException below; callers retry both kinds.
        if (exception is TaskCanceledException)
        {
            return new ChunkStoreNetworkException(
                $"Dropbox {operation} '{path}': przekroczono timeout.",
                isTimeout: true,
                exception);
        }

        if (exception is HttpRequestException or IOException)
        {
            return new ChunkStoreNetworkException(
                $"Dropbox {operation} '{path}': błąd sieci.",
                isTimeout: false,
                exception);
        }

        // Only server-side statuses count as transient: 503 gives isTransient true, while 409
        // gives false.
        if (exception is HttpException http)
        {
            return new ChunkStoreApiException(
                $"Dropbox {operation} '{path}': HTTP {http.StatusCode}.",
                isTransient: http.StatusCode >= 500,
                exception);
        }

        // Any remaining SDK error, including API replies not matched by the helpers above, is
        // treated as non-transient.
        if (exception is DropboxException)
        {
            return new ChunkStoreApiException(
                $"Dropbox {operation} '{path}': błąd API.",
                isTransient: false,
                exception);
        }

        // Covers everything else, such as OverflowException from the checked size casts or
        // ArgumentException from the write-mode mapping.
        return new ChunkStoreApiException(
            $"Dropbox {operation} '{path}': nieoczekiwany błąd providera.",
            isTransient: false,
            exception);
    }
}

/// <summary>
/// Carries the full downloaded bytes together with the revision, server time and content hash of
/// that version.
/// </summary>
internal sealed record DropboxObject(
    byte[] Data,
    string Revision,
    DateTimeOffset ServerModifiedUtc,
    string ContentHash);

/// <summary>
/// Describes a file version without its content; it is returned by metadata lookups and by uploads.
/// </summary>
internal sealed record DropboxObjectMetadata(
    string Revision,
    DateTimeOffset ServerModifiedUtc,
    long Size,
    string ContentHash);
