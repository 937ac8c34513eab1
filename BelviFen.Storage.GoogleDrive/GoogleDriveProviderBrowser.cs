/*
 * Lets a user browse and create Google Drive folders, returned as ProviderFolder values whose ids
 * are GoogleDriveLocation tokens. Both operations go through one GoogleDriveClient, which adds the
 * bearer token from a refreshing provider. The client also turns HTTP failures into chunk store
 * exceptions. Queries match only folders that are not in the trash, directly under the given
 * parent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BelviFen.Cloud;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.GoogleDrive;

public sealed class GoogleDriveProviderBrowser : IProviderBrowser, IAsyncDisposable
{
    private const string FolderMimeType = "application/vnd.google-apps.folder";
    private readonly HttpClient _http;
    private readonly GoogleDriveClient _client;
    public GoogleDriveProviderBrowser(GoogleDriveStoredCredential credential, HttpClient? httpClient = null, Action<string>? log = null)
    {
        // A supplied HttpClient is disposed in DisposeAsync too, so the browser owns whichever
        // client it holds.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // Each browser gets its own token provider and metrics, so cached tokens are not shared
        // between instances.
        _client = new GoogleDriveClient(_http, new GoogleDriveAccessTokenProvider(credential).GetAsync, new GoogleDriveMetrics(), log);
    }

    public async ValueTask<IReadOnlyList<ProviderFolder>> ListFoldersAsync(string? opaqueParentId, CancellationToken cancellationToken = default)
    {
        // An empty or blank parent id means the drive root.
        var parent = string.IsNullOrWhiteSpace(opaqueParentId) ? GoogleDriveLocation.Root : GoogleDriveLocation.Parse(opaqueParentId);
        var result = new List<ProviderFolder>();
        // The parent id is quoted with QuoteQuery, so a quote inside it cannot end the literal
        // early.
        await foreach (var item in _client.ListAsync($"{GoogleDriveClient.QuoteQuery(parent.FileId)} in parents and mimeType='{FolderMimeType}' and trashed=false", cancellationToken).ConfigureAwait(false))
        {
            var name = item.GetProperty("name").GetString()!;
            // Both name fields take the Drive name, and the parent is reported by its opaque id.
            result.Add(new ProviderFolder(new GoogleDriveLocation(item.GetProperty("id").GetString()!).OpaqueId, name, name, parent.OpaqueId));
        }
        // Sorted by name ignoring case so the order does not depend on Drive paging.
        return result.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async ValueTask<ProviderFolder> CreateFolderAsync(string? opaqueParentId, string name, CancellationToken cancellationToken = default)
    {
        // Names with slashes, or equal to "." or ".." after trimming, would address another path
        // instead of naming one folder.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0 || name.Trim() == "." || name.Trim() == "..") throw new ArgumentException("Nieprawidłowa nazwa folderu.", nameof(name));
        // Surrounding spaces are dropped, so " a " creates a folder named "a".
        name = name.Trim();
        var parent = string.IsNullOrWhiteSpace(opaqueParentId) ? GoogleDriveLocation.Root : GoogleDriveLocation.Parse(opaqueParentId);
        // Drive allows duplicate names, so an existing folder of that name is refused here, as
        // OneDrive's conflictBehavior=fail does.
        await foreach (var _ in _client.ListAsync($"{GoogleDriveClient.QuoteQuery(parent.FileId)} in parents and name = {GoogleDriveClient.QuoteQuery(name)} and mimeType='{FolderMimeType}' and trashed=false", cancellationToken).ConfigureAwait(false))
            throw new RemoteWriteConflictException(name, "Folder o tej nazwie już istnieje w Google Drive.");
        // The folder is created with a single POST of its metadata, with the parent id in the
        // parents array and the folder MIME type.
        using var request = new HttpRequestMessage(HttpMethod.Post, GoogleDriveClient.ApiUri("files?fields=id,name,mimeType,parents"))
        {
            Content = JsonContent.Create(new { name, mimeType = FolderMimeType, parents = new[] { parent.FileId } })
        };
        using var response = await _client.SendAsync(request, "MKDIR " + name, cancellationToken).ConfigureAwait(false);
        // A failure here, such as a rate limit or a conflict, surfaces as the matching chunk store
        // exception before the body is read.
        await _client.EnsureSuccessAsync(response, name, cancellationToken).ConfigureAwait(false);
        var item = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
        return new ProviderFolder(new GoogleDriveLocation(item.GetProperty("id").GetString()!).OpaqueId, name, name, parent.OpaqueId);
    }

    public ValueTask DisposeAsync() { _http.Dispose(); return ValueTask.CompletedTask; }
}
