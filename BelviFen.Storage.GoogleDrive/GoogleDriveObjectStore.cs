/*
 * Stores byte chunks as Google Drive files under a root folder, treating a slash-separated key as
 * a chain of nested folders that ends in a file. Each operation resolves the key from the root one
 * segment at a time through FindUniqueChildAsync, which queries Drive via GoogleDriveClient and
 * refuses ambiguous names. Writes and deletes share one semaphore, so mutations through one
 * instance run one at a time, while reads, stats and listings are not gated. A write creates any
 * missing folders on the way, then uploads a new file or replaces the content of the existing one.
 * Successful reads and writes add their byte counts to the shared metrics object.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.GoogleDrive;

/// <summary>
/// Implementacja IChunkStore nad obiektami Google Drive: zapis przez upload
/// multipart (nowy plik) lub media (nadpisanie istniejącego), odczyt przez alt=media.
/// </summary>
public sealed class GoogleDriveObjectStore : IChunkStore, IAsyncDisposable
{
    /// <summary>
    /// Used for every request through _client, and disposed in DisposeAsync even when the caller
    /// supplied it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly GoogleDriveClient _client;
    /// <summary>
    /// Parsed once from the opaque id; its FileId is the starting folder for every key walk and
    /// listing.
    /// </summary>
    private readonly GoogleDriveLocation _root;
    private readonly GoogleDriveMetrics _metrics;
    /// <summary>
    /// Serializes WriteAsync and DeleteAsync, so two writes through this instance cannot both find
    /// no child and both create one, which would leave duplicates that later lookups reject.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);

    public GoogleDriveObjectStore(
        GoogleDriveStoredCredential credential, string rootOpaqueId,
        Action<string>? log = null, HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        _metrics = new();
        // Passes only the GetAsync method of a new token provider, so the client asks it for an
        // access token itself.
        _client = new(_http, new GoogleDriveAccessTokenProvider(credential).GetAsync, _metrics, log);
        _root = GoogleDriveLocation.Parse(rootOpaqueId);
    }
    public GoogleDriveMetrics Metrics => _metrics;

    // ── How storage works ──
    // Google Drive lets duplicate names live in the same folder. The provider
    // therefore splits a key into path segments; every operation resolves a
    // file by walking name-matching children one segment at a time. A name
    // matching MORE than one child raises an integrity error instead of
    // guessing which one was meant.

    public async ValueTask<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        => await ResolveFileAsync(key, requireFile: false, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// Resolves the key to a file (a folder throws an integrity error, no match throws
    /// ChunkNotFoundException), downloads its content with alt=media, and checks the length against
    /// the listed size.
    /// </summary>
    public async ValueTask<byte[]> ReadAsync(string key, CancellationToken cancellationToken = default)
    {
        var item = await ResolveFileAsync(key, requireFile: true, cancellationToken).ConfigureAwait(false)
            ?? throw new ChunkNotFoundException(key);
        using var request = new HttpRequestMessage(HttpMethod.Get,
            GoogleDriveClient.ApiUri($"files/{Uri.EscapeDataString(Id(item))}?alt=media"));
        using var response = await _client.SendAsync(request, $"GET {key}", cancellationToken).ConfigureAwait(false);
        await _client.EnsureSuccessAsync(response, key, cancellationToken).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // A truncated read must never pass as valid data: compare against the
        // size recorded in the file's metadata.
        if (item.TryGetProperty("size", out var size)
            && long.TryParse(size.GetString(), out var expected) && bytes.Length != expected)
            throw new ChunkStoreIntegrityException(
                $"Google Drive GET '{key}' zwrócił {bytes.Length} B zamiast {expected} B.");
        // Reached only after the length check passes, so truncated reads are never counted.
        _metrics.Read(bytes.Length);
        return bytes;
    }

    /// <summary>
    /// Normalizes the key, then, under the mutation gate, resolves or creates its parent folders
    /// and chooses between creating a new file and replacing the content of the one already there.
    /// </summary>
    public async ValueTask WriteAsync(string key, ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Normalized here because ResolveParentAsync splits the key as given and does not
        // normalize it itself.
        key = GoogleDriveClient.NormalizeKey(key);
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With create true, missing intermediate folders are made, so writing "a/b/c" into an
            // empty root first creates folders "a" and "b".
            var (parentId, name) = await ResolveParentAsync(key, create: true, cancellationToken).ConfigureAwait(false);
            var existing = await FindUniqueChildAsync(parentId, name, cancellationToken).ConfigureAwait(false);
            HttpRequestMessage request;
            // Any existing match is overwritten in place by file id rather than given a second
            // file with the same name, which FindUniqueChildAsync would later reject.
            if (existing is null)
            {
                var metadata = JsonSerializer.Serialize(new { name, parents = new[] { parentId } });
                // Drive multipart upload expects the JSON metadata part (name and parent) first
                // and the raw bytes second, so the order of the two Add calls matters.
                var content = new MultipartContent("related");
                var jsonPart = new StringContent(metadata, Encoding.UTF8, "application/json");
                var dataPart = new ByteArrayContent(data.ToArray());
                dataPart.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(jsonPart);
                content.Add(dataPart);
                request = new HttpRequestMessage(HttpMethod.Post,
                    GoogleDriveClient.UploadUri("files?uploadType=multipart&fields=id,name,size,modifiedTime,version"))
                    { Content = content };
            }
            else
            {
                // A media upload sends only the new bytes; the file keeps its id, name and parent.
                request = new HttpRequestMessage(HttpMethod.Patch,
                    GoogleDriveClient.UploadUri($"files/{Uri.EscapeDataString(Id(existing.Value))}?uploadType=media&fields=id,name,size,modifiedTime,version"))
                    { Content = new ByteArrayContent(data.ToArray()) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            // Disposing the request also disposes the content built in either branch.
            using (request)
            using (var response = await _client.SendAsync(request, $"PUT {key} size={data.Length}", cancellationToken).ConfigureAwait(false))
            {
                await _client.EnsureSuccessAsync(response, key, cancellationToken).ConfigureAwait(false);
                _metrics.Write(data.Length);
            }
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Runs under the same gate as WriteAsync; a missing key or a folder throws before any DELETE
    /// request is sent.
    /// </summary>
    public async ValueTask DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var item = await ResolveFileAsync(key, requireFile: true, cancellationToken).ConfigureAwait(false)
                ?? throw new ChunkNotFoundException(key);
            using var request = new HttpRequestMessage(HttpMethod.Delete,
                GoogleDriveClient.ApiUri($"files/{Uri.EscapeDataString(Id(item))}"));
            using var response = await _client.SendAsync(request, $"DELETE {key}", cancellationToken).ConfigureAwait(false);
            await _client.EnsureSuccessAsync(response, key, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Builds object info only from the metadata returned by the lookup, without downloading the
    /// content.
    /// </summary>
    public async ValueTask<RemoteObjectInfo> StatAsync(string key, CancellationToken cancellationToken = default)
    {
        var item = await ResolveFileAsync(key, requireFile: true, cancellationToken).ConfigureAwait(false)
            ?? throw new ChunkNotFoundException(key);
        // A missing or unparsable size gives 0 rather than an error.
        var size = item.TryGetProperty("size", out var s) && long.TryParse(s.GetString(), out var n) ? n : 0;
        // Falls back to the file id when Drive reports no version, so the version is never null.
        var version = item.TryGetProperty("version", out var v) ? v.ToString() : Id(item);
        var md5 = item.TryGetProperty("md5Checksum", out var m) ? m.GetString() : null;
        // Stays null when the field is missing or not parseable as a date.
        DateTimeOffset? modified = item.TryGetProperty("modifiedTime", out var t)
            && DateTimeOffset.TryParse(t.GetString(), out var parsed) ? parsed : null;
        return new RemoteObjectInfo(key, size, version, md5, modified);
    }

    /// <summary>
    /// Walks folders breadth-first from the root or the prefix folder and yields the keys of all
    /// non-folder items, building each key from the folder names on the way.
    /// </summary>
    public async IAsyncEnumerable<string> ListAsync(
        string? prefix, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace prefix lists the whole root tree.
        var normalizedPrefix = string.IsNullOrWhiteSpace(prefix) ? "" : GoogleDriveClient.NormalizeKey(prefix);
        // A non-empty prefix must name a folder; only that subtree is listed,
        // and nothing is returned when no such folder exists.
        var rootFolder = _root.FileId;
        if (normalizedPrefix.Length > 0)
        {
            var folder = await ResolveFileAsync(normalizedPrefix, requireFile: false, cancellationToken)
                .ConfigureAwait(false);
            if (folder is null || !IsFolder(folder.Value)) yield break;
            rootFolder = Id(folder.Value);
        }
        // Each entry pairs a folder id with the key prefix of that folder; for prefix "a" holding
        // file "x" and folder "b", "a/x" is yielded and ("b" id, "a/b") is queued.
        var queue = new Queue<(string FolderId, string Prefix)>();
        queue.Enqueue((rootFolder, normalizedPrefix));
        while (queue.Count > 0)
        {
            var (folderId, folderPrefix) = queue.Dequeue();
            await foreach (var child in _client.ListAsync($"{GoogleDriveClient.QuoteQuery(folderId)} in parents and trashed=false",
                cancellationToken).ConfigureAwait(false))
            {
                var name = child.GetProperty("name").GetString()!;
                // Children of the root get a bare name; deeper ones are joined with "/", matching
                // how ResolveFileAsync splits keys.
                var childKey = folderPrefix.Length == 0 ? name : $"{folderPrefix}/{name}";
                if (IsFolder(child)) queue.Enqueue((Id(child), childKey));
                else yield return childKey;
            }
        }
    }

    /// <summary>
    /// Returns the item for the last segment, or null as soon as any segment has no match; every
    /// segment but the last must be a folder, and the last may be a folder only when requireFile is
    /// false.
    /// </summary>
    private async Task<JsonElement?> ResolveFileAsync(string key, bool requireFile, CancellationToken ct)
    {
        key = GoogleDriveClient.NormalizeKey(key);
        var segments = key.Split('/');
        var folderId = _root.FileId;
        JsonElement? found = null;
        for (var i = 0; i < segments.Length; i++)
        {
            found = await FindUniqueChildAsync(folderId, segments[i], ct).ConfigureAwait(false);
            if (found is null) return null;
            // For "a/b/c", a file named "b" inside "a" fails here instead of being searched as a
            // folder.
            if (i < segments.Length - 1 && !IsFolder(found.Value))
                throw new ChunkStoreIntegrityException($"'{segments[i]}' w Google Drive nie jest folderem.");
            folderId = Id(found.Value);
        }
        if (requireFile && found is not null && IsFolder(found.Value))
            throw new ChunkStoreIntegrityException($"'{key}' w Google Drive jest folderem, a nie obiektem danych.");
        return found;
    }

    /// <summary>
    /// Walks every segment except the last and returns the id of the last folder together with the
    /// final name; the final name itself is not looked up here.
    /// </summary>
    private async Task<(string ParentId, string Name)> ResolveParentAsync(string key, bool create, CancellationToken ct)
    {
        var segments = key.Split('/');
        var folderId = _root.FileId;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var child = await FindUniqueChildAsync(folderId, segments[i], ct).ConfigureAwait(false);
            if (child is null)
            {
                // With create false, a missing intermediate folder is reported as a missing chunk.
                if (!create) throw new ChunkNotFoundException(key);
                child = await CreateFolderItemAsync(folderId, segments[i], ct).ConfigureAwait(false);
            }
            // Also guards a freshly created child, whose mimeType is returned by
            // CreateFolderItemAsync.
            if (!IsFolder(child.Value))
                throw new ChunkStoreIntegrityException($"'{segments[i]}' nie jest folderem.");
            folderId = Id(child.Value);
        }
        return (folderId, segments[^1]);
    }

    /// <summary>Never guesses between multiple children with the same name.</summary>
    private async Task<JsonElement?> FindUniqueChildAsync(string parentId, string name, CancellationToken ct)
    {
        var found = new List<JsonElement>();
        // Trashed items are excluded, so a trashed duplicate does not trigger the integrity error.
        var query = $"{GoogleDriveClient.QuoteQuery(parentId)} in parents and name = {GoogleDriveClient.QuoteQuery(name)} and trashed=false";
        // All matches are collected before the count check, so every result page is read even when
        // the first two already prove a duplicate.
        await foreach (var item in _client.ListAsync(query, ct).ConfigureAwait(false)) found.Add(item);
        if (found.Count > 1)
            throw new ChunkStoreIntegrityException(
                $"Google Drive zawiera wiele obiektów o nazwie '{name}' w tym samym folderze. Operację zatrzymano.");
        return found.Count == 0 ? null : found[0];
    }

    /// <summary>
    /// Creates one folder under the given parent and returns its metadata, including the mimeType
    /// that IsFolder checks.
    /// </summary>
    internal async Task<JsonElement> CreateFolderItemAsync(string parentId, string name, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            GoogleDriveClient.ApiUri("files?fields=id,name,mimeType,parents"));
        request.Content = JsonContent.Create(new
        {
            name,
            mimeType = "application/vnd.google-apps.folder",
            parents = new[] { parentId }
        });
        using var response = await _client.SendAsync(request, $"MKDIR {name}", ct).ConfigureAwait(false);
        await _client.EnsureSuccessAsync(response, name, ct).ConfigureAwait(false);
        var item = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
        // Clone gives an element that no longer depends on the parsed response document.
        return item.Clone();
    }

    /// <summary>
    /// An item without a mimeType counts as a file.
    /// </summary>
    private static bool IsFolder(JsonElement item)
        => item.TryGetProperty("mimeType", out var m)
           && m.GetString() == "application/vnd.google-apps.folder";

    /// <summary>
    /// Throws if the item has no id property; all lookups and listings pass id-bearing items.
    /// </summary>
    private static string Id(JsonElement item) => item.GetProperty("id").GetString()!;

    /// <summary>
    /// Disposes the semaphore and the HttpClient; nothing is awaited, so the returned task is
    /// already completed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _mutationGate.Dispose();
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
