using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelviFen.Cloud;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.OneDrive;

/// <summary>
/// Copies a source folder tree with one server-side Graph copy into a new folder under the
/// destination parent, so file bytes never pass through this process. The operation id is the
/// copy's monitor URL. The HttpClient belongs to the caller and is never disposed here.
/// </summary>
public sealed class OneDriveRecoveryCopy : IProviderRecoveryCopy
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly HttpClient _http;
    private readonly OneDriveGraphClient _graph;
    private readonly Action<string>? _log;
    public OneDriveRecoveryCopy(HttpClient http, Func<CancellationToken, ValueTask<string>> accessToken, Action<string>? log = null)
    { _http = http; _graph = new OneDriveGraphClient(http, accessToken, new OneDriveMetrics(), log); _log = log; }

    public async ValueTask<ProviderRecoveryEstimate> EstimateAsync(string sourceFolderOpaqueId, CancellationToken cancellationToken = default)
    {
        // Only files count, because folders carry no payload of their own.
        var source = OneDriveLocation.Parse(sourceFolderOpaqueId);
        var (objects, bytes) = await CountFilesAsync(source, cancellationToken).ConfigureAwait(false);
        return new ProviderRecoveryEstimate(objects, bytes, bytes, true, "OneDrive copy (kopia folderu po stronie OneDrive)");
    }

    public async ValueTask<ProviderRecoveryOperation> StartOrResumeAsync(ProviderRecoveryCopyRequest request, string? existingOperationId = null, CancellationToken cancellationToken = default)
    {
        // A started copy is resumed by polling its monitor again, so its id is returned as is.
        if (!string.IsNullOrWhiteSpace(existingOperationId)) return new ProviderRecoveryOperation(existingOperationId);
        OneDriveLocation parent = OneDriveLocation.Parse(request.DestinationParentOpaqueId), source = OneDriveLocation.Parse(request.SourceFolderOpaqueId);
        if (parent == source) throw new InvalidOperationException("Folder źródłowy nie może być folderem nadrzędnym Recovery Fork.");
        // A fresh start refuses an existing folder of that name, so two copies never merge.
        if (await FolderExistsAsync(parent, request.DestinationFolderName, cancellationToken).ConfigureAwait(false)) throw new CloudConflictException(request.DestinationFolderName, "Docelowy folder Recovery Fork już istnieje. Wybierz inną nazwę, aby nie połączyć dwóch transakcji.");
        using var copy = new HttpRequestMessage(HttpMethod.Post, OneDriveGraphClient.GraphUri($"drives/{OneDriveGraphClient.Escape(source.DriveId)}/items/{OneDriveGraphClient.Escape(source.ItemId)}/copy?@microsoft.graph.conflictBehavior=fail"))
        { Content = JsonContent.Create(new { parentReference = new { driveId = parent.DriveId, id = parent.ItemId }, name = request.DestinationFolderName }) };
        var (response, _) = await _graph.SendAsync(copy, "COPY recovery/" + request.DestinationFolderName, cancellationToken).ConfigureAwait(false);
        using (response)
        {
            await _graph.EnsureSuccessAsync(response, request.DestinationFolderName, cancellationToken).ConfigureAwait(false);
            var monitor = response.Headers.Location ?? throw new ChunkStoreApiException("OneDrive nie zwrócił adresu monitorowania kopii.", false);
            return new ProviderRecoveryOperation(monitor.AbsoluteUri);
        }
    }

    public async ValueTask<ProviderRecoveryCopyResult> WaitForCompletionAsync(ProviderRecoveryCopyRequest request, ProviderRecoveryOperation operation, IProgress<ProviderRecoveryCopyProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var parent = OneDriveLocation.Parse(request.DestinationParentOpaqueId);
        var (objectsTotal, bytesTotal) = await CountFilesAsync(OneDriveLocation.Parse(request.SourceFolderOpaqueId), cancellationToken).ConfigureAwait(false);
        var monitor = new Uri(operation.OperationId, UriKind.Absolute);
        while (true)
        {
            JsonElement status;
            // The monitor URL is pre-authenticated and lives outside Graph, so no bearer token is
            // sent with it.
            using (var poll = new HttpRequestMessage(HttpMethod.Get, monitor))
            using (var response = await _http.SendAsync(poll, cancellationToken).ConfigureAwait(false))
            {
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) throw await ExpiredAsync(parent, request.DestinationFolderName, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new ChunkStoreApiException($"Monitor kopii OneDrive HTTP {(int)response.StatusCode}.", (int)response.StatusCode >= 500);
                status = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken).ConfigureAwait(false);
            }
            var state = status.TryGetProperty("status", out var s) ? s.GetString() : null;
            _log?.Invoke($"OneDrive COPY monitor status={state}");
            if (state == "completed")
            {
                // The copy is counted from the destination itself, so the result reports what
                // actually landed there.
                var destination = OneDriveLocation.Create(parent.DriveId, status.GetProperty("resourceId").GetString());
                var (objects, bytes) = await CountFilesAsync(destination, cancellationToken).ConfigureAwait(false);
                progress?.Report(new ProviderRecoveryCopyProgress(objects, objectsTotal, bytes, bytesTotal));
                return new ProviderRecoveryCopyResult(destination.OpaqueId, objects, bytes, operation.OperationId);
            }
            if (state == "failed") throw new ChunkStoreApiException("Kopiowanie folderu po stronie OneDrive nie powiodło się.", false);
            // While running, progress is the reported percentage applied to the source totals.
            var percent = status.TryGetProperty("percentageComplete", out var p) && p.TryGetDouble(out var value) ? Math.Clamp(value, 0, 100) : 0;
            progress?.Report(new ProviderRecoveryCopyProgress((int)(objectsTotal * percent / 100), objectsTotal, (long)(bytesTotal * percent / 100), bytesTotal));
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An expired monitor can only be restarted safely while the parent holds no folder of the
    /// destination name; a folder there may be a partial copy and must be checked first.
    /// </summary>
    private async Task<CloudOperationExpiredException> ExpiredAsync(OneDriveLocation parent, string name, CancellationToken ct)
        => await FolderExistsAsync(parent, name, ct).ConfigureAwait(false)
            ? new CloudOperationExpiredException($"Adres monitorowania operacji OneDrive wygasł, a w oczekiwanym folderze nadrzędnym istnieje już folder '{name}'. Sprawdź go przed ponowieniem kopii.", false)
            : new CloudOperationExpiredException($"Adres monitorowania operacji OneDrive wygasł, ale w oczekiwanym folderze nadrzędnym nie ma folderu '{name}'. Kopię można bezpiecznie uruchomić ponownie.", true);

    private async Task<bool> FolderExistsAsync(OneDriveLocation parent, string name, CancellationToken ct)
    {
        try { await _graph.GetJsonAsync($"drives/{OneDriveGraphClient.Escape(parent.DriveId)}/items/{OneDriveGraphClient.Escape(parent.ItemId)}:/{Uri.EscapeDataString(name)}?$select=id,folder", name, ct).ConfigureAwait(false); return true; }
        catch (ChunkNotFoundException) { return false; }
    }

    private async Task<(int Objects, long Bytes)> CountFilesAsync(OneDriveLocation root, CancellationToken ct)
    {
        // Breadth-first walk of the tree: folders are queued, files are counted with their sizes.
        int objects = 0; long bytes = 0; var queue = new Queue<string>(); queue.Enqueue(root.ItemId);
        while (queue.Count > 0)
        {
            var folderId = queue.Dequeue();
            await foreach (var child in _graph.EnumerateChildrenAsync(root.DriveId, folderId, ct).ConfigureAwait(false))
            {
                if (child.TryGetProperty("folder", out _)) { queue.Enqueue(child.GetProperty("id").GetString()!); continue; }
                objects++; bytes = checked(bytes + (child.TryGetProperty("size", out var size) ? size.GetInt64() : 0));
            }
        }
        return (objects, bytes);
    }
}
