/*
 * Copies a Drive folder tree into a new folder inside the cloud, one files.copy call per file, so
 * no file content passes through this process. EstimateAsync walks the source tree and totals file
 * count and bytes. StartOrResumeAsync creates the destination folder, and that folder's opaque id
 * serves as the operation id. WaitForCompletionAsync then walks the source again, recreates
 * folders parent-first and copies files. Folders and files that already exist at the destination
 * are reused or checked instead of copied again, so a rerun with the same operation continues an
 * interrupted copy. All Drive calls go through one GoogleDriveClient built on the shared
 * HttpClient.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BelviFen.Cloud;

namespace BelviFen.Storage.GoogleDrive;

public sealed class GoogleDriveRecoveryCopy : IProviderRecoveryCopy, IAsyncDisposable
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private readonly HttpClient _http;
    private readonly GoogleDriveClient _client;
    /// <summary>
    /// True only when the constructor created the HttpClient itself; DisposeAsync disposes the
    /// client only then, leaving a caller-supplied client to its owner.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// The token provider's GetAsync is handed to the client as a delegate, so the client can
    /// request a token for each request.
    /// </summary>
    public GoogleDriveRecoveryCopy(GoogleDriveStoredCredential credential, Action<string>? log = null, HttpClient? httpClient = null)
    { _ownsHttp = httpClient is null; _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) }; _client = new GoogleDriveClient(_http, new GoogleDriveAccessTokenProvider(credential).GetAsync, new GoogleDriveMetrics(), log); }

    public async ValueTask<ProviderRecoveryEstimate> EstimateAsync(string sourceFolderOpaqueId, CancellationToken cancellationToken = default)
    {
        // Folders are dropped before counting. Entries with no size count as 0 bytes, and checked
        // addition throws OverflowException rather than wrapping.
        DriveEntry[] entries = (await EnumerateAsync(Location(sourceFolderOpaqueId).FileId, cancellationToken).ConfigureAwait(false)).Where(item => !item.IsFolder).ToArray();
        long bytes = entries.Aggregate(0L, (total, item) => checked(total + item.Length));
        return new ProviderRecoveryEstimate(entries.Length, bytes, bytes, true, "Google Drive files.copy (kopia plik-po-pliku wewnątrz chmury)");
    }

    public async ValueTask<ProviderRecoveryOperation> StartOrResumeAsync(ProviderRecoveryCopyRequest request, string? existingOperationId = null, CancellationToken cancellationToken = default)
    {
        // Resuming makes no Drive call: the id is only parsed, which throws InvalidDataException
        // if it is malformed. It is then returned as both the operation id and the destination.
        if (!string.IsNullOrWhiteSpace(existingOperationId)) { _ = Location(existingOperationId); return new ProviderRecoveryOperation(existingOperationId, existingOperationId); }
        GoogleDriveLocation parent = Location(request.DestinationParentOpaqueId), source = Location(request.SourceFolderOpaqueId);
        // With the source as parent, the new folder would sit inside the tree being copied and
        // would appear in its own enumeration.
        if (parent.FileId == source.FileId) throw new InvalidOperationException("Folder źródłowy nie może być folderem nadrzędnym Recovery Fork.");
        // Drive allows sibling folders with the same name, so an existing folder of this name is
        // refused rather than merged into. Only folders are matched, so a file with this name does
        // not block the copy.
        if ((await FindChildrenAsync(parent.FileId, request.DestinationFolderName, true, cancellationToken).ConfigureAwait(false)).Count > 0) throw new CloudConflictException(request.DestinationFolderName, "Docelowy folder Recovery Fork już istnieje. Wybierz inną nazwę, aby nie połączyć dwóch transakcji.");
        string created = new GoogleDriveLocation((await CreateFolderAsync(parent.FileId, request.DestinationFolderName, cancellationToken).ConfigureAwait(false)).Id).OpaqueId;
        return new ProviderRecoveryOperation(created, created);
    }

    public async ValueTask<ProviderRecoveryCopyResult> WaitForCompletionAsync(ProviderRecoveryCopyRequest request, ProviderRecoveryOperation operation, IProgress<ProviderRecoveryCopyProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Falls back to OperationId when no destination id is set; StartOrResumeAsync sets both
        // ids to the same value.
        GoogleDriveLocation source = Location(request.SourceFolderOpaqueId), destinationRoot = Location(operation.DestinationFolderOpaqueId ?? operation.OperationId);
        List<DriveEntry> tree = await EnumerateAsync(source.FileId, cancellationToken).ConfigureAwait(false);
        DriveEntry[] files = tree.Where(item => !item.IsFolder).ToArray();
        long bytesTotal = files.Aggregate(0L, (total, item) => checked(total + item.Length));
        // Maps a source relative path to the destination folder id. The empty key is the root,
        // because top-level entries have ParentPath "".
        Dictionary<string, string> destinationFolders = new(StringComparer.Ordinal) { [string.Empty] = destinationRoot.FileId };
        int completed = 0; long bytesCompleted = 0;
        // Sorting by depth puts each folder in the map before its children are looked up, because
        // a folder is always one level shallower than its contents. For example, "a" (depth 1)
        // comes before "a/b" (depth 2), which comes before "a/b/c.txt" (depth 3). Without this
        // order, the dictionary lookup below would throw KeyNotFoundException.
        foreach (DriveEntry entry in tree.OrderBy(item => item.Depth).ThenBy(item => item.RelativePath, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string destinationParent = destinationFolders[entry.ParentPath];
            if (entry.IsFolder)
            {
                // An existing folder of the same name is reused, so a resumed run does not create
                // duplicates. Two or more are ambiguous and abort the copy.
                List<DriveEntry> existing = await FindChildrenAsync(destinationParent, entry.Name, true, cancellationToken).ConfigureAwait(false);
                if (existing.Count > 1) throw new CloudConflictException(entry.RelativePath, "Kopia recovery zawiera kilka folderów o tej samej nazwie.");
                DriveEntry folder = existing.Count == 1 ? existing[0] : await CreateFolderAsync(destinationParent, entry.Name, cancellationToken).ConfigureAwait(false);
                destinationFolders[entry.RelativePath] = folder.Id;
                continue;
            }
            // Files and folders are both matched here, so a folder occupying a file's name is
            // caught by the IsFolder test below.
            List<DriveEntry> children = await FindChildrenAsync(destinationParent, entry.Name, false, cancellationToken).ConfigureAwait(false);
            if (children.Count > 1) throw new CloudConflictException(entry.RelativePath, "Kopia recovery zawiera kilka plików o tej samej nazwie.");
            if (children.Count == 1)
            {
                DriveEntry existing = children[0];
                // A file with equal length and matching MD5 is taken as copied by an earlier run
                // and counted without being copied again. The MD5 test passes whenever either side
                // has no checksum, leaving length as the only check.
                if (existing.IsFolder || existing.Length != entry.Length || !HashesMatchWhenAvailable(existing.Md5, entry.Md5)) throw new CloudConflictException(entry.RelativePath, "Istniejący częściowy wynik Recovery Fork nie odpowiada plikowi źródłowemu.");
            }
            else
            {
                using HttpRequestMessage copyRequest = new(HttpMethod.Post, GoogleDriveClient.ApiUri($"files/{Uri.EscapeDataString(entry.Id)}/copy?fields=id,name,mimeType,size,md5Checksum,modifiedTime,version,parents")) { Content = JsonContent.Create(new { name = entry.Name, parents = new[] { destinationParent } }) };
                using HttpResponseMessage response = await _client.SendAsync(copyRequest, $"COPY {entry.RelativePath}", cancellationToken).ConfigureAwait(false);
                await _client.EnsureSuccessAsync(response, entry.RelativePath, cancellationToken).ConfigureAwait(false);
            }
            // Only files reach this point, since folders continue earlier. Both copied and skipped
            // files count, so completed ends at files.Length.
            completed++; bytesCompleted = checked(bytesCompleted + entry.Length);
            progress?.Report(new ProviderRecoveryCopyProgress(completed, files.Length, bytesCompleted, bytesTotal, entry.RelativePath));
        }
        return new ProviderRecoveryCopyResult(destinationRoot.OpaqueId, completed, bytesCompleted, destinationRoot.OpaqueId);
    }

    /// <summary>
    /// Breadth-first walk that lists each folder's non-trashed children. The root's children get
    /// depth 1 and paths joined with "/", such as "a/b/c.txt" at depth 3.
    /// </summary>
    private async Task<List<DriveEntry>> EnumerateAsync(string rootId, CancellationToken ct)
    {
        List<DriveEntry> result = []; Queue<(string Id, string Path, int Depth)> queue = new(); queue.Enqueue((rootId, string.Empty, 0));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            await foreach (JsonElement item in _client.ListAsync($"{GoogleDriveClient.QuoteQuery(current.Id)} in parents and trashed=false", ct).ConfigureAwait(false))
            {
                DriveEntry entry = DriveEntry.From(item, current.Path, current.Depth + 1); result.Add(entry);
                // Subfolders are queued so their contents are listed after the current level.
                if (entry.IsFolder) queue.Enqueue((entry.Id, entry.RelativePath, entry.Depth));
            }
        }
        return result;
    }
    /// <summary>
    /// Entries are built with an empty parent path and depth 1, so RelativePath is just the name.
    /// Callers use only Id, IsFolder, Length and Md5 from these entries.
    /// </summary>
    private async Task<List<DriveEntry>> FindChildrenAsync(string parentId, string name, bool foldersOnly, CancellationToken ct)
    { string query = $"{GoogleDriveClient.QuoteQuery(parentId)} in parents and name = {GoogleDriveClient.QuoteQuery(name)} and trashed=false"; List<DriveEntry> result = []; await foreach (JsonElement item in _client.ListAsync(query, ct).ConfigureAwait(false)) { DriveEntry entry = DriveEntry.From(item, string.Empty, 1); if (!foldersOnly || entry.IsFolder) result.Add(entry); } return result; }
    /// <summary>
    /// The folder is returned as parsed from the create response, whose fields parameter requests
    /// the same fields that listing uses.
    /// </summary>
    private async Task<DriveEntry> CreateFolderAsync(string parentId, string name, CancellationToken ct)
    { using HttpRequestMessage request = new(HttpMethod.Post, GoogleDriveClient.ApiUri("files?fields=id,name,mimeType,size,md5Checksum,modifiedTime,version,parents")) { Content = JsonContent.Create(new { name, mimeType = FolderMimeType, parents = new[] { parentId } }) }; using HttpResponseMessage response = await _client.SendAsync(request, "MKDIR recovery/" + name, ct).ConfigureAwait(false); await _client.EnsureSuccessAsync(response, name, ct).ConfigureAwait(false); return DriveEntry.From(await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false), string.Empty, 1); }
    private static GoogleDriveLocation Location(string opaque) => GoogleDriveLocation.Parse(opaque);
    /// <summary>
    /// Returns true when either hash is missing or blank; otherwise compares the hex strings
    /// case-insensitively.
    /// </summary>
    private static bool HashesMatchWhenAvailable(string? left, string? right) => string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) || string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    public ValueTask DisposeAsync() { if (_ownsHttp) _http.Dispose(); return ValueTask.CompletedTask; }
    /// <summary>
    /// The size is read as a JSON string and parsed; a missing or unparseable size gives 0, as for
    /// folders. A missing name throws InvalidDataException. RelativePath joins the parent path and
    /// the name with "/".
    /// </summary>
    private sealed record DriveEntry(string Id, string Name, string RelativePath, string ParentPath, bool IsFolder, long Length, string? Md5, int Depth)
    { public static DriveEntry From(JsonElement item, string parentPath, int depth) { string name = item.GetProperty("name").GetString() ?? throw new InvalidDataException("Google Drive zwrócił obiekt bez nazwy."); string relative = string.IsNullOrEmpty(parentPath) ? name : parentPath + "/" + name; bool folder = item.TryGetProperty("mimeType", out JsonElement mime) && mime.GetString() == FolderMimeType; long length = item.TryGetProperty("size", out JsonElement size) && long.TryParse(size.GetString(), out long parsed) ? parsed : 0; return new DriveEntry(item.GetProperty("id").GetString()!, name, relative, parentPath, folder, length, item.TryGetProperty("md5Checksum", out JsonElement md5) ? md5.GetString() : null, depth); } }
}
