/*
 * Wraps Microsoft Graph HTTP calls for OneDrive storage. SendAsync attaches a fresh bearer token,
 * times the call and records it in the shared OneDriveMetrics. It also turns transport failures
 * into chunk-store exceptions. GetJsonAsync and EnumerateChildrenAsync build on it, and both pass
 * non-success responses through EnsureSuccessAsync, which maps HTTP status codes to typed
 * exceptions. The static helpers build Graph URIs and validate and escape storage keys before the
 * keys are put into paths.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BelviFen.Storage.Chunk;

namespace BelviFen.Storage.OneDrive;

internal sealed class OneDriveGraphClient(
    HttpClient http,
    Func<CancellationToken, ValueTask<string>> accessToken,
    OneDriveMetrics metrics,
    Action<string>? log = null)
{
    /// <summary>
    /// BELVIFEN_ONEDRIVE_GRAPH_URL points every Graph call at another address, such as a local
    /// stand-in; unset, the real Graph endpoint is used.
    /// </summary>
    internal static Uri Graph => new(Environment.GetEnvironmentVariable("BELVIFEN_ONEDRIVE_GRAPH_URL") is { Length: > 0 } url ? url : "https://graph.microsoft.com/v1.0/");
    /// <summary>
    /// Returns the response undisposed, so the caller owns it and must dispose it.
    /// ResponseHeadersRead means the body has not been read yet when this returns.
    /// </summary>
    public async Task<(HttpResponseMessage Response, TimeSpan Elapsed)> SendAsync(HttpRequestMessage request, string operation, CancellationToken ct)
    {
        // The token delegate is awaited on every call rather than cached here.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accessToken(ct).ConfigureAwait(false));
        request.Headers.Accept.ParseAdd("application/json");
        var timer = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            timer.Stop();
            // Every response, including error statuses, is counted before the caller inspects it.
            metrics.Record(response, timer.Elapsed);
            log?.Invoke($"OneDrive {operation} elapsed={timer.ElapsedMilliseconds} ms HTTP={(int)response.StatusCode}");
            return (response, timer.Elapsed);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout passes true as the exception's second argument, whereas the connection
            // failure below passes false.
            metrics.RecordFailure(timer.Elapsed); throw new ChunkStoreNetworkException("Timeout Microsoft Graph.", true);
        }
        catch (HttpRequestException exception)
        {
            metrics.RecordFailure(timer.Elapsed); throw new ChunkStoreNetworkException("Nie można połączyć się z Microsoft Graph.", false, exception);
        }
    }
    public async Task<JsonElement> GetJsonAsync(string relative, string key, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, GraphUri(relative));
        var response = (await SendAsync(request, "GET metadata", ct).ConfigureAwait(false)).Response;
        using (response)
        {
            await EnsureSuccessAsync(response, key, ct).ConfigureAwait(false);
            // Clone detaches the element from the parsed document, so it stays usable after the
            // response is disposed.
            return (await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false)).Clone();
        }
    }
    public async IAsyncEnumerable<JsonElement> EnumerateChildrenAsync(string driveId, string itemId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Graph returns at most 200 children per page, limited to the selected fields.
        var next = GraphUri($"drives/{Escape(driveId)}/items/{Escape(itemId)}/children?$select=id,name,size,eTag,lastModifiedDateTime,folder,file&$top=200");
        while (next is not null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, next);
            using var response = (await SendAsync(request, "LIST", ct).ConfigureAwait(false)).Response;
            await EnsureSuccessAsync(response, itemId, ct).ConfigureAwait(false);
            var page = await response.Content.ReadFromJsonAsync<JsonElement>(ct).ConfigureAwait(false);
            // Each element is cloned before yielding because the page document is dropped when the
            // loop moves on.
            foreach (var value in page.GetProperty("value").EnumerateArray()) yield return value.Clone();
            // The next page is fetched with the same bearer token, so only links on the Graph
            // endpoint's own scheme and host are followed.
            next = page.TryGetProperty("@odata.nextLink", out var link) ? ValidateGraphUri(link.GetString()) : null;
        }
    }
    public async Task EnsureSuccessAsync(HttpResponseMessage response, string key, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The body is cut to 800 characters to keep exception messages bounded.
        var message = $"Microsoft Graph HTTP {(int)response.StatusCode}: {(body.Length <= 800 ? body : body[..800])}";
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new ChunkStoreAuthenticationException("Autoryzacja OneDrive wygasła lub została cofnięta. Połącz konto ponownie."),
            HttpStatusCode.Forbidden => new ChunkStoreApiException("OneDrive odmówił dostępu. Sprawdź uprawnienie Files.ReadWrite.", false),
            HttpStatusCode.NotFound => new ChunkNotFoundException(key),
            HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed => new RemoteWriteConflictException(key, message),
            HttpStatusCode.TooManyRequests => new ChunkStoreRateLimitException(message, response.Headers.RetryAfter?.Delta),
            _ => (int)response.StatusCode >= 500 ? new ChunkStoreApiException(message, true) : new ChunkStoreApiException(message, false)
        };
    }
    /// <summary>
    /// The base ends in "v1.0/", so a relative path without a leading slash is appended. A leading
    /// "/" would replace the whole base path.
    /// </summary>
    public static Uri GraphUri(string relative) => new(Graph, relative);
    public static string Escape(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Each segment is escaped separately so the slashes survive, for example "x y/z" becomes
    /// "x%20y/z".
    /// </summary>
    public static string EscapePath(string value) => string.Join('/', NormalizeKey(value).Split('/').Select(Uri.EscapeDataString));
    public static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Klucz nie może być pusty.", nameof(key));
        // For example "\a\b/" becomes "a/b". Inner empty segments such as "a//b" are still
        // rejected below, as are "." and "..".
        var normalized = key.Replace('\\', '/').Trim('/');
        if (normalized.Split('/').Any(part => part is "" or "." or "..")) throw new ArgumentException("Klucz zawiera niedozwolony segment.", nameof(key));
        return normalized;
    }
    private static Uri? ValidateGraphUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // A relative or malformed link makes the Uri constructor throw.
        var uri = new Uri(value, UriKind.Absolute);
        if (uri.Scheme != Graph.Scheme || !uri.Host.Equals(Graph.Host, StringComparison.OrdinalIgnoreCase)) throw new ChunkStoreIntegrityException("Microsoft Graph zwrócił nieoczekiwany nextLink.");
        return uri;
    }
}
